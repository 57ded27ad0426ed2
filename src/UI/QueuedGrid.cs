/*
 * Carries seven settable auto-properties with no validation or behavior; any property left unset
 * keeps its default, such as null or zero.
 */
using System;

namespace Ellalix.Cyrorel.Tools.AWI.UI
{
    public class QueuedGrid
    {
        public String RuleName { get; set; }
        public int OrderNumber { get; set; }
        public int OrderItemSeq { get; set; }
        public DateTime OrderDate { get; set; }
        public decimal Quantity { get; set; }
        public DateTime Date { get; set; }
        public String QueuType { get; set; }
   }
}
