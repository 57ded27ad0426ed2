/*
 * Keeps one row per order number, with a date, keyed on the order number.
 */
using System;
using SQLite;

namespace Ellalix.Cyrorel.Tools.AWI.Entities
{
    public class SignalRCache
    {
        [PrimaryKey]
        public int OrderNumber { get; set; }

        public DateTime Date { get; set; }
    }
}
