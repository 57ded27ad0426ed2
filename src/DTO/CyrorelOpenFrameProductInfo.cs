/*
 * Carries a quantity, weight, price, identifier, special instructions, and edit, reorder,
 * thumbnail and high-resolution links for a product. The three decimals are value types, so they
 * are always written, as zero when unset. Null strings are omitted.
 */
namespace Ellalix.Cyrorel.Tools.AWI.DTO
{
    using System;
    using System.Xml.Serialization;

    [Serializable]
    public class CyrorelOpenFrameProductInfo
    {
        [XmlElement(Order = 0)]
        public decimal Quantity { get; set; }

        [XmlElement(Order = 1)]
        public decimal Weight { get; set; }

        [XmlElement(Order = 2)]
        public decimal Price { get; set; }

        [XmlElement(Order = 3)]
        public string Identifier { get; set; }

        [XmlElement(Order = 4)]
        public string Special_Instructions { get; set; }

        [XmlElement(Order = 5)]
        public string Edit_URL { get; set; }

        [XmlElement(Order = 6)]
        public string ReOrder_URL { get; set; }

        [XmlElement(Order = 7)]
        public string Thumbnail_URL { get; set; }

        [XmlElement(Order = 8)]
        public string HighRes_URL { get; set; }        
    }
}
