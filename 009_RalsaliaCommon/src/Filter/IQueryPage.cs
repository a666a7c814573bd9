/*
 * Describes one page of query results: its elements, page count and index, total element count,
 * and whether another page follows.
 */
using System.Collections.Generic;

namespace Ralsalia.Common.Filter
{
    public interface IQueryPage<T>
    {
        IList<T> Elements { get; set; }
        int PageCount { get; set; }
        int PageIndex { get; set; }
        int TotalElements { get; set; }
        bool NextPageAvailable { get; set; }
    }
}
