using System;
using System.Linq;
using NHibernate;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// The query filter manager of projected (grouped or aggregated) queries. Their rows are not
    /// table rows, so a row count or a column order of the table would not hold: the rows are read
    /// in the order ApplySorting gave them and paged here, pages numbered from 1 as elsewhere.
    /// </summary>
    public class ProjectedQueryFilterManager : QueryFilterManager
    {
        public override IQueryPage<T> GetNextPage<T, TTableTypeObject>(ISession session, ICriteria criteria, SortDescription sortDescription, int pageCIndex, int pageSize)
        {
            var rows = criteria.List<T>();
            int pageCount = pageSize > 0 ? Math.Max(1, (rows.Count + pageSize - 1) / pageSize) : 1;
            int pageIndex = Math.Min(Math.Max(pageCIndex, 1), pageCount);
            var elements = pageSize > 0 ? rows.Skip((pageIndex - 1) * pageSize).Take(pageSize).ToList() : rows.ToList();
            return new QueryPage<T>(elements, pageCount, pageIndex, rows.Count, pageIndex < pageCount);
        }
    }
}
