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
    /// Turns filter expressions, sort descriptions and projections on console columns into
    /// NHibernate criteria. Each column is served by the query filter class marked with
    /// QueryFilterTypeAttribute for it, and each projection kind by the projection handler marked
    /// with QueryProjectionType for it; both are found once in this assembly. A page is served by
    /// the page getter of the sort column's filter.
    /// </summary>
    public class QueryFilterManager : IQueryFilterManager
    {
        public static readonly QueryFilterManager Instance = new QueryFilterManager();

        private static readonly IDictionary<ElementProperties, IQueryFilter> filters =
            CreateMarked<ElementProperties, IQueryFilter, QueryFilterTypeAttribute>(a => a.Property);

        private static readonly IDictionary<ProjectionProperties, IProjectionHandler> projectionHandlers =
            CreateMarked<ProjectionProperties, IProjectionHandler, QueryProjectionType>(a => a.Property);

        private static IDictionary<TKey, TValue> CreateMarked<TKey, TValue, TAttribute>(Func<TAttribute, TKey> key)
            where TAttribute : Attribute
        {
            var result = new Dictionary<TKey, TValue>();
            foreach (Type type in typeof(QueryFilterManager).Assembly.GetTypes().Where(t => !t.IsAbstract))
            {
                var attribute = (TAttribute)type.GetCustomAttributes(typeof(TAttribute), false).FirstOrDefault();
                if (attribute != null)
                {
                    result.Add(key(attribute), (TValue)Activator.CreateInstance(type));
                }
            }
            return result;
        }

        /// <summary>
        /// The filter of a console column; a column with no filter throws ApplicationException.
        /// </summary>
        public static IQueryFilter GetFilter(ElementProperties property)
        {
            IQueryFilter filter;
            if (!filters.TryGetValue(property, out filter))
            {
                throw new ApplicationException(string.Format("No query filter for property '{0}'", property));
            }
            return filter;
        }

        /// <summary>
        /// A null or empty expression leaves the criteria as it is.
        /// </summary>
        public void ApplyFilters(ISession session, ICriteria criteria, FilterExpression filterExpression)
        {
            ICriterion criterion = filterExpression == null ? null : BuildCriterion(session, criteria, filterExpression);
            if (criterion != null)
            {
                criteria.Add(criterion);
            }
        }

        /// <summary>
        /// The descriptions and nested expressions of an expression are joined by its operator:
        /// and, or, or the negation of either (nand, nor). Parts whose filter yields no criterion
        /// are left out.
        /// </summary>
        private static ICriterion BuildCriterion(ISession session, ICriteria criteria, FilterExpression expression)
        {
            var parts = expression.FilterDescriptions
                .Select(d => GetFilter((ElementProperties)d.Field).ApplyFilter(session, criteria, d.Operator, d.Value))
                .Concat(expression.FilterExpressions.Select(e => BuildCriterion(session, criteria, e)))
                .Where(c => c != null)
                .ToList();
            if (parts.Count == 0)
            {
                return null;
            }

            bool or = expression is FilterOrExpression || expression is FilterNorExpression;
            Junction junction = or ? (Junction)Restrictions.Disjunction() : Restrictions.Conjunction();
            foreach (ICriterion part in parts)
            {
                junction.Add(part);
            }
            return expression is FilterNandExpression || expression is FilterNorExpression ? Restrictions.Not(junction) : junction;
        }

        /// <summary>
        /// Selects one column a projection description, under the description's alias.
        /// </summary>
        public void ApplyProjections(ISession session, ICriteria criteria, ProjectionExpression projectionExpression)
        {
            ProjectionList projectionList = Projections.ProjectionList();
            foreach (ProjectionDescription description in projectionExpression.ProjectionDescriptions)
            {
                IProjectionHandler handler;
                if (!projectionHandlers.TryGetValue(description.Projection, out handler))
                {
                    throw new ApplicationException(string.Format("No projection handler for '{0}'", description.Projection));
                }
                handler.ApplyProjection(session, GetFilter(description.Field), description.GetProjectionAlias(), description.Directive, projectionList);
            }
            criteria.SetProjection(projectionList);
        }

        /// <summary>
        /// Sorts projected rows by the projection the sort names, else by the first projection of
        /// the sort column. A column that is not projected cannot be sorted on in a grouped query,
        /// so the rows are then left unsorted.
        /// </summary>
        public void ApplySorting(ICriteria criteria, SortDescription sortDescription, ProjectionExpression projections)
        {
            string alias = sortDescription.Projection != null
                ? sortDescription.Projection.GetProjectionAlias()
                : projections == null ? null : projections.ProjectionDescriptions
                    .Where(p => p.Field == sortDescription.SortBy).Select(p => p.GetProjectionAlias()).FirstOrDefault();
            if (alias != null)
            {
                criteria.AddOrder(sortDescription.Order == ElementsOrder.ASCENDING ? Order.Asc(alias) : Order.Desc(alias));
            }
        }

        public IQueryPage<T> GetNextPage<T>(ISession session, ICriteria criteria, SortDescription sortDescription, int pageCIndex, int pageSize)
        {
            return GetNextPage<T, T>(session, criteria, sortDescription, pageCIndex, pageSize);
        }

        public virtual IQueryPage<T> GetNextPage<T, TTableTypeObject>(ISession session, ICriteria criteria, SortDescription sortDescription, int pageCIndex, int pageSize)
        {
            return GetPageGetter(sortDescription).GetPage<T, TTableTypeObject>(session, criteria, sortDescription, pageCIndex, pageSize);
        }

        public IQueryPage<T> GetPageOf<T>(ISession session, ICriteria criteria, SortDescription sortDescription, object id, int pageSize)
        {
            return GetPageGetter(sortDescription).GetPageOf<T>(session, criteria, sortDescription, id, pageSize);
        }

        private static IQueryPageGetter GetPageGetter(SortDescription sortDescription)
        {
            IQueryFilter filter = GetFilter(sortDescription.SortBy);
            return filter.PageGetter ?? new QueryPageGetter(filter);
        }
    }
}
