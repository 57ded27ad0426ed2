/*
 * Describes a kit order item. CyrorelkitComponentinOrderItemInfo holds quantity, price and weight
 * totals, a pricing type, and an array of CyrorelKitComponentItems, each describing one component
 * by name, id, quantity, price, KitUOM fields, image link and KitSeq.
 */
namespace Ellalix.Cyrorel.Tools.AWI.DTO
{
    using System;
    using System.Xml.Serialization;

    [Serializable]
    public class CyrorelKitComponentItems
    {
        [XmlElement(Order = 0)]
        public string KitProductName { get; set; }

        [XmlElement(Order = 1)]
        public Guid KitProductId { get; set; }

        [XmlElement(Order = 2)]
        public decimal KitQuantity { get; set; }

        [XmlElement(Order = 3)]
        public decimal KitPrice { get; set; }

        [XmlElement(Order = 4)]
        public string KitUOM { get; set; }

        [XmlElement(Order = 5)]
        public string KitUOMValue { get; set; }

        [XmlElement(Order = 6)]
        public string KitImageURL { get; set; }

        [XmlElement(Order = 7)]
        public int KitSeq { get; set; }
    }

    [Serializable]
    public class CyrorelkitComponentinOrderItemInfo
    {
        [XmlElement(Order = 0)]
        public decimal TotalQuantity { get; set; }

        [XmlElement(Order = 1)]
        public decimal TotalPrice { get; set; }

        [XmlElement(Order = 2)]
        public decimal TotalWeight { get; set; }

        [XmlElement(Order = 3)]
        public string PricingType { get; set; }      

        /// <summary>
        /// Written as a KitComponentItems wrapper with one CyrorelKitComponentItems element per
        /// component, since that class sets no XmlType name. A null array omits the wrapper.
        /// </summary>
        [XmlArray(Order = 4)]
        public CyrorelKitComponentItems[] KitComponentItems { get; set; }
    }
}
