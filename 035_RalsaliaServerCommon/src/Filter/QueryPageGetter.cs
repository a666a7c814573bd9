using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Pages the rows of a query in the order of one filter's column: its major, minor and least
    /// fields where the filter spreads its value over several columns, else its field, then its id
    /// field so that rows with equal values keep one order. Pages are numbered from 1; an index past
    /// the last page gives the last page, and a page size of 0 or less gives all rows on one page.
    /// </summary>
    public class QueryPageGetter : IQueryPageGetter
    {
        private readonly IQueryFilter filter;

        public QueryPageGetter(IQueryFilter filter)
        {
            this.filter = filter;
        }

        public IQueryPage<T> GetPage<T>(ISession session, ICriteria criteria, SortDescription sortDescription, int pageIndex, int pageSize)
        {
            return GetPage<T, T>(session, criteria, sortDescription, pageIndex, pageSize);
        }

        /// <summary>
        /// The rows come back as T (a DTO where the criteria projects); the order and the filters
        /// are those of the table object type's properties.
        /// </summary>
        public IQueryPage<T> GetPage<T, TTableObjectType>(ISession session, ICriteria criteria, SortDescription sortDescription, int pageIndex, int pageSize)
        {
            int total = Convert.ToInt32(CriteriaTransformer.TransformToRowCount(criteria).UniqueResult());
            int pageCount = pageSize > 0 ? Math.Max(1, (total + pageSize - 1) / pageSize) : 1;
            pageIndex = Math.Min(Math.Max(pageIndex, 1), pageCount);

            AddOrder(criteria, sortDescription);
            if (pageSize > 0)
            {
                criteria.SetFirstResult((pageIndex - 1) * pageSize).SetMaxResults(pageSize);
            }
            return new QueryPage<T>(criteria.List<T>(), pageCount, pageIndex, total, pageIndex < pageCount);
        }

        public IQueryPage<T> GetPageOf<T>(ISession session, ICriteria criteria, SortDescription sortDescription, object id, int pageSize)
        {
            // The ids in page order tell where the row stands; ids are compared as text so that an
            // int column matches a long id. A row that is not there gives the first page.
            ICriteria ids = CriteriaTransformer.Clone(criteria);
            AddOrder(ids, sortDescription);
            ids.SetProjection(Projections.Property(filter.IdFieldName));
            string wanted = Convert.ToString(id);
            int position = ids.List<object>().Select(Convert.ToString).ToList().IndexOf(wanted);
            int pageIndex = position < 0 || pageSize <= 0 ? 1 : position / pageSize + 1;
            return GetPage<T>(session, criteria, sortDescription, pageIndex, pageSize);
        }

        private void AddOrder(ICriteria criteria, SortDescription sortDescription)
        {
            bool ascending = sortDescription == null || sortDescription.Order == ElementsOrder.ASCENDING;
            foreach (string field in SortFields())
            {
                criteria.AddOrder(ascending ? Order.Asc(field) : Order.Desc(field));
            }
        }

        private IEnumerable<string> SortFields()
        {
            var fields = string.IsNullOrEmpty(filter.MajorFieldName)
                ? new List<string> { filter.FieldName }
                : new[] { filter.MajorFieldName, filter.MinorFieldName, filter.MiniFieldName }.Where(f => !string.IsNullOrEmpty(f)).ToList();
            if (!fields.Contains(filter.IdFieldName))
            {
                fields.Add(filter.IdFieldName);
            }
            return fields;
        }
    }
}
