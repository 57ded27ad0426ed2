/*
 * A name/value pair keyed by an attribute id. Through XmlType, array items and schema types use
 * the name ProductAttribute.
 */
namespace Ellalix.Cyrorel.Tools.AWI.DTO
{
    using System;
    using System.Xml.Serialization;

    [Serializable]
    [XmlType(TypeName = "ProductAttribute")]
    public class CyrorelProductAttribute
    {
        [XmlElement(Order = 0)]
        public Guid AttributeId { get; set; }

        [XmlElement(Order = 1)]
        public string AttributeName { get; set; }

        [XmlElement(Order = 2)]
        public string AttributeValue { get; set; }
    }
}
