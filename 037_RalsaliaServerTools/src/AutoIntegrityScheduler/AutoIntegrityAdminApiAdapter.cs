/*
 * Wraps a connected admin API in an adapter whose query methods return lazy sequences covering
 * every result page. GetAllRelevantEvents and GetCvds both go through IterateOverPages. It builds
 * a fresh PageProperties for each page and passes it to a lambda, which layers filters and a sort
 * onto it before calling the admin API. Each filter helper wraps any filter already present in a
 * new And or Or expression and then appends its own conditions. Nothing is fetched until a
 * sequence is enumerated, and each new enumeration queries the server again from page 1.
 */
namespace Ralsalia.Server.Tools.AutoIntegrityScheduler
{
    using System;
    using System.Collections.Generic;
    using Ralsalia.Common.Filter;
    using Ralsalia.Common.SerializedObjects;
    using Management.Common;

    public class AutoIntegrityAdminApiAdapter : IAutoIntegrityAdminApiAdapter
    {
        public AutoIntegrityAdminApiAdapter(string serverAddress)
        {
            // The connection is opened once here and shared by every method of the adapter.
            this.adminApi = Utils.ConnectToServer(serverAddress, Console.Out);
        }

        public IEnumerable<EventInfo> GetAllRelevantEvents()
        {
            // Each page request is narrowed to integrity-error events, returned in ascending
            // event-id order.
            return IterateOverPages(pageProperties => this.adminApi.NextEvents(AddCvdIntegrityFilter(pageProperties)));
        }

        public CollectionId AddCollection(string name, string description, FilterExpression filter)
        {
            return this.adminApi.AddCollection(name, description, filter);
        }

        public void AddCvdsToCollection(CollectionId collectionId, IList<PvdId> pvds)
        {
            this.adminApi.AddCvdsToCollection(collectionId, pvds);
        }

        public IEnumerable<ManagementCvdInfo> GetCvds(IEnumerable<PvdId> cvdIds)
        {
            // Each page request is narrowed to the given ids and to CVDs with no archive date.
            // cvdIds is enumerated again for every page, so a lazy sequence passed in is
            // re-evaluated once per page.
            return IterateOverPages(pageProperties => this.adminApi.NextPvds(
                AddCvdIdsAndArchivedFilter(
                    pageProperties,
                    cvdIds)));
        }

        private static PageProperties AddCvdIdsAndArchivedFilter(PageProperties pageProperties, IEnumerable<PvdId> cvdIds)
        {
            AddCvdIdsOrFilter(pageProperties, cvdIds);
            // Runs after the Or of ids is built, so the result is an And of (the id conditions)
            // and (no archive date).
            AddArchiveFilter(pageProperties, false);
            return pageProperties;
        }

        /// <summary>
        /// Wraps any existing filter as a sub-expression of an Or and adds one Eq condition per id.
        /// For ids 4 and 9 the page asks for CVD id 4 or CVD id 9, sorted by CVD id ascending.
        /// </summary>
        private static PageProperties AddCvdIdsOrFilter(PageProperties pageProperties, IEnumerable<PvdId> pvdIds)
        {
            var filterOrExpression = FilterExpressions.Or();
            if (pageProperties.Filter != null)
            {
                filterOrExpression.FilterExpressions.Add(pageProperties.Filter);
            }

            pageProperties.Filter = filterOrExpression;

            foreach (var pvdId in pvdIds)
            {
                pageProperties.Filter.FilterDescriptions.Add(new FilterDescription(Ralsalia.Common.ElementProperties.CVD_ID, QueryFilterOperator.Eq, pvdId.Id));
            }

            pageProperties.SortDescription = new SortDescription(Ralsalia.Common.ElementProperties.CVD_ID, Ralsalia.Common.ElementsOrder.ASCENDING);
            return pageProperties;
        }

        private static PageProperties AddCvdIntegrityFilter(PageProperties pageProperties)
        {
            var andExpression = FilterExpressions.And();
            if (pageProperties.Filter != null)
            {
                andExpression.FilterExpressions.Add(pageProperties.Filter);
            }

            pageProperties.Filter = andExpression;
            // Both conditions sit on the same And: the short description code must equal the
            // constant, and the long description must contain the phrase.
            pageProperties.Filter.FilterDescriptions.Add(
                new FilterDescription(Ralsalia.Common.ElementProperties.EVENT_SHORT_DESCRIPTION_CODE, QueryFilterOperator.Eq, 10036L));
            pageProperties.Filter.FilterDescriptions.Add(
                 new FilterDescription(Ralsalia.Common.ElementProperties.EVENT_LONG_DESCRIPTION, QueryFilterOperator.Contains, new[] { "Please contact technical support" }));
            pageProperties.SortDescription = new SortDescription(Ralsalia.Common.ElementProperties.EVENT_ID, Ralsalia.Common.ElementsOrder.ASCENDING);
            return pageProperties;
        }

        /// <summary>
        /// Adds an And over the existing filter; with archivedOnly false it keeps rows that have
        /// no archive date.
        /// </summary>
        private static PageProperties AddArchiveFilter(PageProperties pageProperties, bool archivedOnly)
        {
            var filterAndExpression = FilterExpressions.And();
            if (pageProperties.Filter != null)
            {
                filterAndExpression.FilterExpressions.Add(pageProperties.Filter);
            }

            pageProperties.Filter = filterAndExpression;
            pageProperties.Filter.FilterDescriptions.Add(
                new FilterDescription(Ralsalia.Common.ElementProperties.CVD_ARCHIVE_DATE, archivedOnly ? QueryFilterOperator.Neq : QueryFilterOperator.Eq, null));
            return pageProperties;
        }

        /// <summary>
        /// Requests pages of 200 starting at page 1 and stops when the server reports no next page.
        /// For 450 matches that is pages 1, 2 and 3, holding 200, 200 and 50 elements; the page
        /// number is incremented as it is passed.
        /// </summary>
        private static IEnumerable<T> IterateOverPages<T>(Func<PageProperties, Ralsalia.Common.Filter.QueryPage<T>> call)
        {
            int curPageToFetch = 1;
            Ralsalia.Common.Filter.QueryPage<T> pageResult;
            PageProperties pageProperties;
            do
            {
                pageProperties = new PageProperties(
                    null,
                    null,
                    curPageToFetch++,
                    200);
                pageResult = call(pageProperties);

                foreach (var elem in pageResult.Elements)
                {
                    yield return elem;
                }
            }
            while (pageResult.NextPageAvailable);
        }

        private readonly Management.Common.IAdminApi adminApi;
    }
}
