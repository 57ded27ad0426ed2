/*
 * Records one order item queued under a rule for a subscriber, as a SQLite row with an
 * auto-incremented key. It keeps a Date of its own apart from the order's OrderDate.
 */
using System;
using SQLite;

namespace Ellalix.Cyrorel.Tools.AWI.Entities
{
    public class PendingItem
    {
        [PrimaryKey]
        [AutoIncrement]
        public int Id { get; set; }

        public int RuleId { get; set; }
        public string OrderId { get; set; }
        public string OrderItemId { get; set; }
        public int OrderNumber { get; set; }
        public int OrderItemSeq { get; set; }
        public DateTime OrderDate { get; set; }

        public decimal Quantity { get; set; }
        public DateTime Date { get; set; }

        public string SubscriberId { get; set; }
    }
}
