/*
 * Describes one shipment: its date, optional cost, sequence, tracking, destination address,
 * carrier method fields, and the ids of the order items it contains.
 */
namespace Ellalix.Cyrorel.Tools.AWI.DTO
{
    using System;
    using System.Xml.Serialization;

    [Serializable]
    public class CyrorelShipmentInfo
    {
        [XmlElement(Order = 0)]
        public Guid ShipmentID { get; set; }

        [XmlElement(Order = 1)]
        public DateTime ShipDate { get; set; }

        /// <summary>
        /// Cost is nullable, so a shipment can carry no cost at all, which is distinct from zero.
        /// </summary>
        [XmlElement(Order = 2)]
        public Decimal? Cost { get; set; }

        [XmlElement(Order = 3)]
        public Int32 Seq { get; set; }

        [XmlElement(Order = 4)]
        public String Tracking { get; set; }

        [XmlElement(Order = 5)]
        public CyrorelAddress  Destination { get; set; }

        [XmlElement(Order = 6)]
        public String Method { get; set; }

        [XmlElement(Order = 7)]
        public String Method_Carrier { get; set; }

        [XmlElement(Order = 8)]
        public String Method_Code { get; set; }

        /// <summary>
        /// Written as an OrderItemIDs wrapper with one guid element per id.
        /// </summary>
        [XmlArray(Order = 9)]
        public Guid[] OrderItemIDs { get; set; }

        [XmlElement(Order = 10)]
        public bool Remove { get; set; }
    }
}
