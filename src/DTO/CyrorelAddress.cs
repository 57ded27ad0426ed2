/*
 * Defines the postal and contact record that order, shipment and vendor XML reuse for bill-to,
 * ship-to, destination and vendor addresses. XmlSerializer writes its sixteen members by Order 0
 * to 15, one element per property.
 */
namespace Ellalix.Cyrorel.Tools.AWI.DTO
{
    using System;
    using System.Xml.Serialization;

    /// <summary>
    /// Base for CyrorelLocation; fields added here also appear in every location and are ordered
    /// before the derived class's fields.
    /// </summary>
    [Serializable]
    public class CyrorelAddress
    {
        /// <summary>
        /// Guid and Boolean are value types, so these two elements are written even when unset,
        /// holding the type's default value. A null string member below is left out.
        /// </summary>
        [XmlElement(Order = 0)]
        public Guid AddressId { get; set; }

        [XmlElement(Order = 1)]
        public Boolean IsPreferred { get; set; }

        [XmlElement(Order = 2)]
        public String Business { get; set; }

        [XmlElement(Order = 3)]
        public String FirstName { get; set; }

        [XmlElement(Order = 4)]
        public String LastName { get; set; }

        [XmlElement(Order = 5)]
        public String Title { get; set; }

        [XmlElement(Order = 6)]
        public String Address1 { get; set; }

        [XmlElement(Order = 7)]
        public String Address2 { get; set; }

        [XmlElement(Order = 8)]
        public String Address3 { get; set; }

        [XmlElement(Order = 9)]
        public String City { get; set; }

        [XmlElement(Order = 10)]
        public String StateProvince { get; set; }

        [XmlElement(Order = 11)]
        public String Postal { get; set; }

        [XmlElement(Order = 12)]
        public String Country { get; set; }

        [XmlElement(Order = 13)]
        public String Phone { get; set; }

        [XmlElement(Order = 14)]
        public String Fax { get; set; }
        
        [XmlElement(Order = 15)]
        public String Email { get; set; }
    }
}
