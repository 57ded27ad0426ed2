/*
 * Records an order item already handled for a subscriber, with the product, item and rule names
 * and the path it went to. The string key is not auto-incremented, so each row needs its Id set
 * before it is inserted.
 */
using System;
using SQLite;
using Ellalix.Cyrorel.Tools.AWI.DTO;

namespace Ellalix.Cyrorel.Tools.AWI.Entities
{
    public class ProcessedItem
    {
        [PrimaryKey]
        public string Id { get; set; }
        public string SubscriberID { get; set; }
        public string OrderId { get; set; }
        public int OrderNumber { get; set; }
        public int ItemSequence { get; set; }
        public DateTime Date { get; set; }

        public bool Requeue { get; set; }

        public DateTime OrderDate { get; set; }
        public string ProductName { get; set; }
        public string ItemName { get; set; }
        public string RuleName { get; set; }
        public string DownloadedToPath { get; set; }
    }
}
