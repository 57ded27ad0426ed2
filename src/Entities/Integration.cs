/*
 * Stores, as a SQLite row with an auto-incremented key, where files of one integration type go for
 * a subscriber, and builds each order's file name from a pattern.
 */
using System;
using SQLite;
using Ellalix.Cyrorel.Tools.AWI.DTO;

namespace Ellalix.Cyrorel.Tools.AWI.Entities
{
    public class Integration
    {
        [PrimaryKey]
        [AutoIncrement]
        public int Id { get; set; }
        public string SubscriberID { get; set; }
        public IntegrationFileType Type { get; set; }
        public string DestinationPath { get; set; }
        public string FilenamePattern { get; set; }

        public Integration()
        {
        }

        public string GetFileNameForOrder(OrderInfo order)
        {
            // Each placeholder is replaced wherever it occurs, with hours on a 24-hour clock and
            // two-digit minutes. For example, pattern "{order}.xml" with order number 1042 gives
            // "1042.xml". A null pattern throws here.
            return FilenamePattern.Replace("{order}", Convert.ToString(order.OrderNumber))
                                  .Replace("{y}", order.OrderDate.ToString("yyyy"))
                                  .Replace("{m}", order.OrderDate.ToString("MM"))
                                  .Replace("{d}", order.OrderDate.ToString("dd"))
                                  .Replace("{h}", order.OrderDate.ToString("HH"))
                                  .Replace("{min}", order.OrderDate.ToString("mm"));
        }
    }
}
