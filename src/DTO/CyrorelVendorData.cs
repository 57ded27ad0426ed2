/*
 * Describes a vendor: an address, a mapped user login, notes, name, id, active and removal flags,
 * and email. Address is written first, as a nested element holding the CyrorelAddress fields,
 * ahead of the vendor's own name and id.
 */
namespace Ellalix.Cyrorel.Tools.AWI.DTO
{
    using System;
    using System.Xml.Serialization;

    [Serializable]
    public class CyrorelVendorData
    {
        [XmlElement(Order = 0)]
        public CyrorelAddress Address { get; set; }

        [XmlElement(Order = 1)]
        public String MapUserLogin { get; set; }

        [XmlElement(Order = 2)]
        public String Notes { get; set; }

        [XmlElement(Order = 3)]
        public Boolean Remove { get; set; }

        [XmlElement(Order = 4)]
        public String Name { get; set; }

        [XmlElement(Order = 5)]
        public Guid VendorID { get; set; }

        [XmlElement(Order = 6)]
        public Boolean IsActive { get; set; }

        [XmlElement(Order = 7)]
        public String Email { get; set; }
    }
}
