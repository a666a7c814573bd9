using System;
using System.Collections.Generic;

using Management.ClientCommon;

using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Management.Common;


namespace Ralsalia.Management.ClientLogic.Presentation
{
    /// <summary>
    /// Model that represent the state of a paged list, with actions to state changes.
    /// This model supports column sorting, quick search, filtering, and actions on list elements, page
    ///   by page. A standard paged usage would be the following:
    ///   
    ///   1. Setup the paged model with the initial state, and all needed specific helpers.
    ///   2. For the first page, call FirstPage()
    ///   3. Iterate the result list to cache requested elements
    ///   4. Switching between pages can be done with the *Page(), and than iterate the new list
    ///   
    ///   Every change in the state causes an immediate request to the backend, except for the quick
    ///   search string update and sort-by column, that being changed - you should call the underlying
    ///   operations manually to refresh the model.
    ///   
    ///   To do so, call the *Page() with refreshWithOriginalQuery = true.
    /// </summary>
    /// <typeparam name="T">List element class</typeparam>
    public interface IPagingModel<T> where T : class
    {
        #region Specifying Helpers
        /// <summary>
        /// Used to match elements across pages and refreshes, for example when locating an anchor.
        /// </summary>
        IIdentityComparer<T> IdentityComparer { get; set; }

        /// <summary>
        ///   Content comparer (to know if the element state has changed).
        /// </summary>
        IEqualityComparer<T> ContentComparer { get; set; }

        /// <summary>
        ///   Copy elements method (for full, partial and empty copies).
        /// </summary>
        IObjectCopier<T> ObjectCopier { get; set; }
        #endregion
        #region Paged Elements
        /// <summary>
        ///   The current queried elements, ready to iterate.
        /// </summary>
        IList<T> Elements { get; }
        #endregion
        #region Paged Model State
        /// <summary>
        ///   What property to sort by.
        /// </summary>
        ElementProperties SortBy { get; set; }

        /// <summary>
        ///   Increasing or decreasing sorting.
        /// </summary>
        ElementsOrder Order { get; set; }

        /// <summary>
        ///   What is the user filtering by.
        /// </summary>
        FiltersControlRows UserFilter { get; set; }

        /// <summary>
        ///   What is the application filtering by.
        /// </summary>
        FilterExpression ApplicationFilter { get; set; }

        /// <summary>
        ///   What are the search criteria for the elements (quick search). The setter accepts more than one
        ///   kind of value, for a quick filtering style - each type requires a different FilterExpression.
        /// </summary>
        FilterExpression QuickSearch { get; set; }
        /// <summary>
        /// Changing this does not query the backend; call RefreshPage(true) to apply it.
        /// </summary>
        String QuickSearchString { get; set; }
        #endregion
        #region Navigation Actions
        /// <summary>
        ///   Reset the pagination.
        /// </summary>
        void ResetPageIndex();

        /// <summary>
        ///   Go to the next page.
        /// </summary>
        /// <returns>IPageChange indicating whether the page changed - meaning, if there is a next page.</returns>
        IPageChange<T> NextPage();

        /// <summary>
        ///   Go to the previous page.
        /// </summary>
        /// <returns>IPageChange indicating whether the page changed - meaning, if there is a previous page.</returns>
        IPageChange<T> PrevPage();

        /// <summary>
        ///   Go to first page.
        /// </summary>
        /// <returns>IPageChange indicating whether the page changed.</returns>
        IPageChange<T> FirstPage();

        /// <summary>
        ///   Go to last page.
        /// </summary>
        /// <returns>IPageChange indicating whether the page changed - meaning, is it already the last page.</returns>
        IPageChange<T> LastPage();

        /// <summary>
        ///   Refreshes the current page (for refreshing list contents after governing user actions like new group,
        ///   change container information...).
        /// </summary>
        /// <returns>IPageChange indicating if the page has changed by the refresh</returns>
        IPageChange<T> RefreshPage(bool refreshWithOriginalQuery);
        #endregion
        #region Concrete Actions
        /// <summary>
        /// Runs the last query again without changing the page state.
        /// </summary>
        IPageChange<T> RunLastQuery();
        #endregion
        #region GoToPage
        /// <summary>
        /// How pageIndex is numbered is not fixed by this contract; check the implementation before
        /// passing a computed value.
        /// </summary>
        IPageChange<T> GoToPage(int pageIndex);

        /// <summary>
        /// Finds the page that holds anchor under the current sort and filters, matching elements
        /// by identity.
        /// </summary>
        IPageChange<T> GetPageOf(T anchor);
        #endregion
    }
}
