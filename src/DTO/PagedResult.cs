/*
 * Holds one page of items with paging numbers that callers supply. TotalPages is stored, not
 * computed from TotalItems and PageSize.
 */
using System.Collections.Generic;

namespace Ellalix.Cyrorel.Tools.AWI.DTO
{
    public class PagedResult<T>
    {
        public IEnumerable<T> Items { get; set; }
        public int PageNumber { get; set; }
        public int PageSize { get; set; }
        public int TotalItems { get; set; }
        public int TotalPages { get; set; }
        public PagedResult()
        {
            // Starting with an empty array keeps Items non-null until it is assigned.
            Items = new T[] {};
        }
    }
}
