/*
 * Adds location fields after the inherited address. By Order, GeneralInfo (2) is written before
 * Remove (3), although it is declared after it.
 */
namespace Ellalix.Cyrorel.Tools.AWI.DTO
{
    using System;
    using System.Xml.Serialization;

    [Serializable]
    public class CyrorelLocation: CyrorelAddress
    {
        [XmlElement(Order = 0)]
        public Guid LocationID { get; set; }

        [XmlElement(Order = 1)]
        public String Code { get; set; }

        [XmlElement(Order = 3)]
        public Boolean Remove { get; set; }

        [XmlElement(Order = 2)]
        public String GeneralInfo { get; set; }
    }
}
