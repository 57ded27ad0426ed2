/*
 * Carries a date range, one sort instruction and a list of column filters as plain data; nothing
 * here validates them.
 */
using System;
using System.ComponentModel;


namespace Ellalix.Cyrorel.Tools.AWI.DTO
{
    public class FilterOrderItem
    {
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public SortDescriptor SortDescriptor { get; set; }
        public FilterExpression[] Filters { get; set; }
    }
    public class SortDescriptor
    {
        public String Member { get; set; }
        public ListSortDirection Direction { get; set; }
    }
    public class FilterExpression
    {
        /// <summary>
        /// ColumnType, Value and Operator are unchecked, so a Value need not match its ColumnType.
        /// </summary>
        public Type ColumnType { get; set; }
        public String Column { get; set; }
        public Object Value { get; set; }
        public String Operator { get; set; }
    }
}
