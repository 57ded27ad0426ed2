/*
 * Marks, as a SQLite row, that an order was handled for one integration, linked by IntegrationID
 * and stamped with Date.
 */
using System;
using SQLite;

namespace Ellalix.Cyrorel.Tools.AWI.Entities
{
    public class ProcessedOrderForIntegration
    {
        [PrimaryKey]
        [AutoIncrement]
        public int Id { get; set; }
        public string OrderId { get; set; }
        public int IntegrationID { get; set; }
        public DateTime Date { get; set; }
    }
}
