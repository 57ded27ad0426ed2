/*
 * Records one shipment against an order and an order item, with a ship date, tracking text and an
 * optional cost.
 */
using System;


namespace Ellalix.Cyrorel.Tools.AWI.DTO
{
    [Serializable]
    public class ShipmentOrderItem
    {
        public Guid ShipmentId { get; set; }
        public Guid OrderId { get; set; }
        public Guid OrderItemId { get; set; }
        public DateTime ShipDate { get; set; }
        public String ShipTracking { get; set; }
        public Decimal? ShipCost { get; set; }
    }
}
