/*
 * Counts rows through NHibernate criteria, and runs IN-style lookups over many ids by splitting
 * them into pages. Each page is passed to a caller-supplied query, and the results are joined in
 * page order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;

namespace Ralsalia.Server.Common.Database
{
    public class BaseStorageOperations
    {
        public static long Count(ICriteria criteria)
        {
            // The projection is set on the caller's criteria object, so that criteria returns a
            // row count from then on.
            return Convert.ToInt64(criteria.SetProjection(Projections.RowCountInt64()).UniqueResult());
        }

        public static long Count<TInfo>(ISession session)
        {
            ICriteria criteria = session.CreateCriteria(typeof(TInfo));
            return Count(criteria);
        }

        protected static IList<TEntityType> RunLogicalInOperatorQuery<TEntityType, TIdBasicType, TIdClassType>(ISession session, IEnumerable<TIdClassType> ids, Func<TIdClassType, TIdBasicType> extractId, Func<IList<TIdBasicType>, ISession, IList<TEntityType>> inQuery)
        {
            // Uses a default page size of 2000 ids per query.
            return RunLogicalInOperatorQuery(session, ids, extractId, inQuery, 2000);
        }

        protected static IList<TEntityType> RunLogicalInOperatorQuery<TEntityType, TIdBasicType, TIdClassType>(ISession session, IEnumerable<TIdClassType> ids, Func<TIdClassType, TIdBasicType> extractId, Func<IList<TIdBasicType>, ISession, IList<TEntityType>> inQuery, int pageSize)
        {
            List<TEntityType> results = new List<TEntityType>();

            var idList = ids.Select(extractId).ToList();

            // With 4500 ids and pageSize 2000, the pages start at 0, 2000 and 4000. No ids means
            // no query runs and an empty list is returned.
            for (int count = idList.Count, currentInitial = 0; currentInitial < count; currentInitial += pageSize)
            {
                // Math.Min shortens the last page; in that example it holds 500 ids.
                var currentIds = idList.GetRange(currentInitial, Math.Min(pageSize, count - currentInitial));
                IList<TEntityType> imsEndpointEntities = inQuery(currentIds, session);
                // Duplicate results are kept.
                results.AddRange(imsEndpointEntities);
            }
            return results;
        }
    }
}
