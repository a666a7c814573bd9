/*
 * Helpers for paged queries: BringPage makes one page request through a getter supplied by the
 * caller, and BringPages calls it from page 1 onward, joining the elements until no next page is
 * reported or maxPage is reached. The constants cap "In" filter and batch sizes.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.Filter;
using Ralsalia.Management.Common;

namespace Web.Management.MirageApi.Core
{
    public class QueryUtil
    {
        /// <summary>
        /// max size for container IDs in InQuery = (65536 - headers) / (~ 24 bytes per container ID)
        /// </summary>
        public const int MaxInQueryElement = 500;
        public const int MaxInQueryElementForMigrationCheck = 500;
        public const int QueryPageSize = 500;

        /// <summary>
        /// In automatic provisioning, we are fetching the first 500 devices that match the filter from Mirage service
        /// </summary>
        public const int BatchOperationLimit = 500;

        /// <summary>
        /// Passes every argument unchanged into a new PageProperties; BringPages numbers pages from
        /// 1.
        /// </summary>
        public static QueryPage<T> BringPage<T>(
            Func<PageProperties, QueryPage<T>> pageGetter,
            FilterExpression filterExpression,
            int pageIndex,
            SortDescription sort = null,
            ProjectionExpression project = null,
            int pageSize = Constants.PageSizeDefault)
        {
            return pageGetter(new PageProperties
            {
                SortDescription = sort,
                Filter = filterExpression,
                PageIndex = pageIndex,
                PageSize = pageSize,
                Projections = project
            });
        }

        /// <summary>
        /// The getter must return a non-null page with non-null Elements. morePagesAvailbe is true
        /// only when maxPage ends the loop while the last page still reports a next page; for
        /// example, maxPage 2 over three pages makes 2 calls and sets it true.
        /// </summary>
        public static IEnumerable<T> BringPages<T>(
            Func<PageProperties, QueryPage<T>> pageGetter,
            FilterExpression filterExpression,
            out bool morePagesAvailbe,
            SortDescription sort = null,
            ProjectionExpression project = null,
            int pageSize = Constants.PageSizeDefault,
            int maxPage = int.MaxValue)
        {
            var returnValues = new List<T>();
            var filteringContinue = true;

            for (var page = 1; filteringContinue && page <= maxPage; ++page)
            {
                var queryResults = BringPage(pageGetter, filterExpression, page, sort, project, pageSize);
                returnValues.AddRange(queryResults.Elements);
                filteringContinue = queryResults.NextPageAvailable;
            }

            morePagesAvailbe = filteringContinue;
            return returnValues;
        }
    }
}
