/*
 * Provides shared static helpers for batch operations over entity ids. GetEntitiesFromId splits
 * the ids into chunks, builds an In filter for each chunk, optionally ANDs it with a caller
 * filter, and collects page 1 of each lookup into one list. InitOperationResults checks an id
 * collection and seeds one failed OperationResult per id, keyed by IdValue. Callers later
 * overwrite those entries as operations succeed. The caller supplies the messages used by
 * InitOperationResults for null, duplicate and not-found ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Web.Management.MirageApi.Faults;
using Web.Management.MirageApi.Query;
using Web.Management.MirageApi.Types;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.Logger;
using Ralsalia.Management.Common;

namespace Web.Management.MirageApi.Core
{
    /// <summary>
    /// Base class with all methods common used in a batch operation.
    /// </summary>
    public abstract class BatchOperationUtil
    {
        /// <summary>
        /// Looks up entities whose filterField is in ids, at most pageSize ids per query, each
        /// query asking for page 1 only. With 1200 ids and pageSize 500 it makes three calls
        /// covering 500, 500 and 200 ids. Any exception ends the loop, is logged when a logger
        /// is given, and is rethrown to the caller.
        /// </summary>
        public static IEnumerable<T> GetEntitiesFromId<T>(IEnumerable<Id> ids,
          Func<PageProperties, QueryPage<T>> apiGetter,
          ElementProperties filterField,
          ILogger logger = null,
          FilterExpression filter = null,
          SortDescription sortDescription = null,
          int pageSize = 500)
        {
            List<T> result = new List<T>();
            // Boxing to object matches the object[] the In filter takes. With no ids, the do-while
            // below still runs once and issues a single query whose In list is empty.
            object[] idValues = ids.Select(cvdId => (object)cvdId.IdValue).ToArray();
            try
            {
                do
                {
                    object[] subset = idValues.Take<object>(pageSize).ToArray();
                    // The In filter is rebuilt for every chunk, so each query matches only the ids
                    // in the current subset.
                    FilterExpression filterIn = FilterExpressions.Single(new FilterDescription(filterField, QueryFilterOperator.In, subset));

                    // A caller filter narrows each chunk further through And; it never replaces
                    // the id restriction.
                    PageProperties properties = new PageProperties()
                    {
                        Filter = filter != null
                                    ? FilterExpressions.And(filter, filterIn)
                                    : filterIn,
                        PageSize = pageSize,
                        PageIndex = 1,
                        SortDescription = sortDescription,
                    };

                    QueryPage<T> page = apiGetter(properties);
                    result.AddRange(page.Elements);

                    // Dropping the consumed chunk drives the loop: 1200 ids shrink to 700, then
                    // 200, then 0.
                    idValues = idValues.Skip<object>(pageSize).ToArray();
                } while (idValues.Length > 0);
            }
            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger.ErrorFormat(String.Format("failed to call {0}, error: {1}", apiGetter.Method.Name, ex.Message));
                }
                // A bare throw rethrows the original exception with its stack trace intact, after
                // the optional log entry.
                throw;
            }
            return result;
        }

    
        /// <summary>
        /// Throws on the first bad entry, so a partly built dictionary is never returned. The
        /// checks are a null or empty collection, a null Id, an IdValue of zero or below, and a
        /// repeated IdValue. For ids 5, 7, 5 it throws the duplicate error for 5. Otherwise every
        /// entry starts as Success false, with Result set to the id and a "does not exist" fault
        /// built from errorIdNotExist.
        /// </summary>
        public static Dictionary<long, OperationResult> InitOperationResults(ICollection<Id> ids, string parameterName,
            string errorIdNull, string errorDupId, string errorIdNotExist)
        {
            long idValue;
            Dictionary<long, OperationResult> results = new Dictionary<long, OperationResult>();
            if (ids == null || ids.Count == 0)
            {
                throw new ArgumentException(Strings.NullEmptyIdNotAllowed, parameterName);
            }

            foreach (Id ipId in ids)
            {
                if (ipId == null)
                {
                    throw new ArgumentException(errorIdNull, parameterName);
                }
                idValue = ipId.IdValue;
                if (idValue <= 0)
                {
                    throw new ArgumentException(string.Format(Strings.InvalidIdValue, idValue), parameterName);
                }
                if (results.ContainsKey(idValue))
                {
                    throw new ArgumentException(string.Format(errorDupId, idValue), parameterName);
                }
                results[idValue] = new OperationResult()
                {
                    Fault = new MethodFault(string.Format(errorIdNotExist, idValue)),
                    Result = idValue,
                    Success = false,
                };
            }
            return results;
        }
    }
}
