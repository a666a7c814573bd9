using Management.ClientCommon;
using Management.ClientCommon.Views;
using Management.ClientCommon.Windows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Threading;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    /// <summary>
	/// Generic list view presenter.
	/// This presenter show a list view, with paging, sorting and filtering (Quick search, user defined filters and application defined filters)
    /// and implementing all the logical actions required by the view.
	/// </summary>
    /// <typeparam name="TItemType">The type of the list elements</typeparam>
    public class SimpleListPresenter<TItemType> : TimerPresenter where TItemType : class
    {
        // Logger
        protected static readonly ILogger logger = LogFactory.GetLogger(typeof(SimpleListPresenter<TItemType>));

        /// <summary>
		/// Saves state when items are selected.
		/// </summary>
		/// <remarks>
		/// Other objects may subscribe to this event in order to get notification about the
		/// SimpleListPresenter selection change.
		/// </remarks>
		public event Action<SimpleListPresenter<TItemType>> SelectionChanged;

        // The page model providing page to be displayed.
        protected readonly IPagingModel<TItemType> pagingModel;

        // A reference to the view
        private readonly IListView<TItemType> view;

        // Should we append and remove changed elements while refreshing the view, or re-display the entire 
        //  element list upon each refresh.
		private bool periodicRefreshAppendAndRemoveItems;

        /// <summary>
        /// A constructor.
        /// </summary>
        /// <param name="view"></param>
        /// <param name="pagingModel"></param>
        /// <param name="timer"></param>
        public SimpleListPresenter(IListView<TItemType> view, IPagingModel<TItemType> pagingModel, Timer timer) :
            base(view.ViewEnvironment.ServerIP, view.ViewEnvironment.Snapin, timer)
        {
            // The comparer and copier are handed to the view before any event is wired, so the
            // first load already matches and copies items by the model's identity rules.
            this.view = view;
            this.pagingModel = pagingModel;
            view.DomainObjectComparer = pagingModel.IdentityComparer;
            view.DomainObjectCopier = pagingModel.ObjectCopier;

            // Register to relevant view actions.
            view.GoToPageAction += GoToPage;
            view.NextPageAction += NextPage;
            view.PrevPageAction += PrevPage;
            view.FirstPageAction += FirstPage;
            view.LastPageAction += LastPage;
            view.ClearFiltersAction += ClearUserFilters;
            view.SelectionChanged += OnSelectionChanged;
            view.Load += ViewLoad;
            view.RefreshAction += RebuildView;
            view.CopyAction += CopySelectionToClipBoard;
            view.FilterAction += FilterAction;
            view.QuickSearchTextChanged += OnQuickSearchTextChange;
            view.Show += OnShow;
            view.Sort += OnSort;
            view.Hide += OnHide;
            view.Closing += Close;
        }

        /// <summary>
        /// Close the presenter
        /// </summary>
        public override void Close()
        {
            // Unregister from relevant view actions.
            view.GoToPageAction -= GoToPage;
            // Every handler is detached before the view is closed. Detaching Closing first means a
            // Closing raised by view.Close below cannot re-enter this method.
            view.NextPageAction -= NextPage;
            view.PrevPageAction -= PrevPage;
            view.FirstPageAction -= FirstPage;
            view.LastPageAction -= LastPage;
            view.ClearFiltersAction -= ClearUserFilters;
            view.SelectionChanged -= OnSelectionChanged;
            view.Load -= ViewLoad;
            view.RefreshAction -= RebuildView;
            view.CopyAction -= CopySelectionToClipBoard;
            view.FilterAction -= FilterAction;
            view.QuickSearchTextChanged -= OnQuickSearchTextChange;
            view.Show -= OnShow;
            view.Sort -= OnSort;
            view.Hide -= OnHide;
            view.Closing -= Close;

            // The base presenter is closed before the view, so the timer-driven refresh stops
            // before the view goes away.
            base.Close();
            view.Close();
        }
        #region Page Changing Actions

        // Display page which has a specific identifier.
        protected void GetPageOf(TItemType anchor)
        {
            // Filters and quick search are dropped and the sort is reset to the view defaults. The
            // anchor's page is then worked out over the unfiltered list in default order, where
            // the anchor is expected to be found.
            ClearUserAndQuickSearchFilters();
            pagingModel.SortBy = view.DefaultSortBy;
            pagingModel.Order = view.DefaultOrder;
            QueryAndRebuild(() => pagingModel.GetPageOf(anchor));
        }

        #endregion

        private IList<TItemType> SelectedItems
        {
            get { return view.GetSelectedDomainObjects(); }
        }

        /// <summary>
        /// Clears the previous user filters and set the new
        /// ones (avoids user filters from different modes to co-exist)
        /// </summary>
        /// <param name="filters"></param>
        protected void SetFilters(IList<FilterDescription> filters)
        {
            // User filters from an earlier mode are removed first, so only the new set applies.
            // The page index is reset because the old index may lie beyond the filtered page
            // count.
            ClearUserAndQuickSearchFilters();

            foreach (FilterDescription filter in filters)
            {
                UserFilter.RowDescriptions.Add(new FilterDescriptionOrFilterExpression(filter));
            }
            pagingModel.ResetPageIndex();
            RebuildView();
        }

        protected void ClearUserAndQuickSearchFilters()
        {
            UserFilter.RowDescriptions.Clear();
            QuickSearch.FilterExpressions.Clear();
            QuickSearch.FilterDescriptions.Clear();
            // The model's quick search string is cleared together with the view's search box, so a
            // later RunLastQuery does not bring the old text back.
            pagingModel.QuickSearchString = "";
            view.ApplicationClearQuickSearch();
        }

        /// <summary>
        /// Filters
        /// </summary>
        public FiltersControlRows UserFilter { get { return pagingModel.UserFilter; } set { pagingModel.UserFilter = value; firstShow = true; } }

        protected FilterExpression ApplicationFilter { set { pagingModel.ApplicationFilter = value; } }

        private FilterExpression QuickSearch
        {
            get
            {
                return pagingModel.QuickSearch;
            }
        }

        public bool PeriodicRefreshAppendAndRemoveItems { set { periodicRefreshAppendAndRemoveItems = value; } }

        // Sort by specified property and sorting order.
        private void OnSort(ElementProperties sortby, ElementsOrder order)
        {
            // A new sort order changes which items fall on each page, so the list goes back to the
            // first page.
            pagingModel.SortBy = sortby;
            pagingModel.Order = order;

            FirstPage();
        }

        // Periodically _refresh the view with changed elements.
        private void PeriodicRefreshView(IEnumerable<TItemType> elements)
        {
            foreach (TItemType element in elements)
            {
                view.RefreshItem(element);
            }
            view.RefreshMenu();
        }

        /// <summary>
        /// Periodically _refresh the list with the new element sent, unlike PeriodicRefreshView this method
        ///  remove and append elements according to the change in the page.
        /// </summary>
        /// <param name="elements"></param>
        private void PeriodicRefreshViewWithAppendAndRemove(IEnumerable<TItemType> elements)
        {
            // Selection is remembered by hash code, not by reference, because the items below are
            // overwritten by new instances from the server. It can only be restored for items
            // whose hash code stays the same across refreshes.
            IEnumerable<TItemType> selectedItems = view.GetSelectedDomainObjects();

            IList<int> selectedHashCodes = new List<int>();
            foreach (TItemType item in selectedItems)
            {
                selectedHashCodes.Add(item.GetHashCode());
            }

            // remaining on this page
            IEnumerable<TItemType> itemsToRemove = view.DetermenItemsToRemove(elements);
            foreach (TItemType item in itemsToRemove)
            {
                view.RemoveItem(item);
            }
            // overwriting the items of this page
            for (int i = 0; i < view.DomainObjects.Count; i++)
            {
                view.OverWriteItem(elements.ToList()[i], i);
            }

            // add the (new) items of this page
            for (int i = view.DomainObjects.Count; i < elements.Count(); i++)
            {
                view.Append(elements.ToList()[i]);
            }

            // select the items who was selected
            for (int i = 0; i < view.DomainObjects.Count; i++)
            {
                if (selectedHashCodes.Contains(elements.ToList()[i].GetHashCode()))
                {
                    view.SelectDomainObject(view.DomainObjects[i]);
                }
            }

            // unselect the items who wasn't selected that are now selected
            for (int i = 0; i < view.DomainObjects.Count; i++)
            {
                if (!selectedHashCodes.Contains(elements.ToList()[i].GetHashCode()))
                {
                    view.UnSelectDomainObject(view.DomainObjects[i]);
                }
            }

            view.RefreshMenu();
        }

        // Update view display for current page, or total elements.
        private void UpdateViewDisplay()
        {
            view.UpdatePagingDisplayAndSortAdorner(pageIndex, pageCount);
        }

        // Refresh the view at chosen intervals
        protected override void PeriodicRefresh()
        {
            // Nothing is fetched while the list is hidden. OnShow rebuilds when it becomes visible
            // again.
            if (isShown)
            {
                this.ASyncInvoke(() => pagingModel.RefreshPage(periodicRefreshAppendAndRemoveItems), (IPageChange<TItemType> change) =>
                {
                    // The append-and-remove update is used only when every element fits on one
                    // page. Otherwise only the changed items are refreshed in place, and the row
                    // set stays as it is.
                    if (periodicRefreshAppendAndRemoveItems && change.TotalElements <= this.snapin.Loader.PageSize)
                    {
                        PeriodicRefreshViewWithAppendAndRemove(change.PageElementsAfterChange);
                        // Here the silent rebuild updates only the total element count, because
                        // the rows were already replaced above.
                        RebuildView(change, true); // Silent rebuild, representing the new page already have been show by PeriodicRefreshViewWithAppendAndRemove.
                        // Only the page properties have been updated.
                    }
                    else
                    {
                        PeriodicRefreshView(change.PageChangedElements);
                    }
                }, obj => { /* Ignore termination exceptions */ }
                );
            }
        }

        // Change to previous page.
        private void PrevPage()
        {
            QueryAndRebuild(() => pagingModel.PrevPage());
        }

        // Display specified page.
        private void GoToPage(int index)
        {
            QueryAndRebuild(() => pagingModel.GoToPage(index));
        }

        // Change to next page.
        private void NextPage()
        {
            QueryAndRebuild(() => pagingModel.NextPage());
        }

        // Change to first page.
        private void FirstPage()
        {
            QueryAndRebuild(() => pagingModel.FirstPage());
        }

        // Change to last page.
        private void LastPage()
        {
            QueryAndRebuild(() => pagingModel.LastPage());
        }

        private void ClearUserFilters()
        {
            UserFilter.RowDescriptions.Clear();
            QuickSearch.FilterDescriptions.Clear();
            QuickSearch.FilterExpressions.Clear();

            // check if application filters are empty then reset to first page
            if (QuickSearch.FilterDescriptions.Count + QuickSearch.FilterExpressions.Count > 0)
                return;

            pagingModel.ResetPageIndex();
            RebuildView();
        }

        // Selection changed, update relevant controls and call seletion changed delegates.
        private void OnSelectionChanged(IListView<TItemType> source)
        {
            if (SelectionChanged != null)
                SelectionChanged(this);
        }

        // Called when the display becomes visible to the user.
        protected override void OnShow()
        {
            // The filter control is built on the first show, and again after UserFilter is
            // replaced, because its setter sets firstShow.
            if (firstShow)
                view.InitFilterControl(UserFilter);
            firstShow = false;

            base.OnShow();
            // Shows that come within one second of the last rebuild reuse the current page.
            // lastOnShowTime changes only when a rebuild happens.
            if (ShouldRebuild())
            {
                RebuildView();
                lastOnShowTime = DateTime.Now;
            }
        }
        protected virtual bool ShouldRebuild()
        {
            return (DateTime.Now - lastOnShowTime > TimeSpan.FromMilliseconds(1000));
        }

        // Called when user changed filter expression.
        private void FilterAction(IManagementView obj)
        {
            pagingModel.ResetPageIndex();
            RebuildView();
        }

        // Number of pages displayed.
        private int pageCount;

        // Current displayed page index.
        private int pageIndex;

        // A page is available
        private bool nextPageAvailable;

        // true if the filter control has to be initialized on the next show.
        private bool firstShow = true;

        // Last On show time
        private DateTime lastOnShowTime;

        // Last time of the latest view rebuild.
        private DateTime lastRebuildTime;

        /// <summary>
        /// Rebuild the view with new items
        /// </summary>
        /// <param name="objects"></param>
        private void AppendListElement(IEnumerable<TItemType> objects)
        {
            foreach (TItemType item in objects)
            {
                view.Append(item);
            }
        }

        private void ViewLoad()
        {
            QueryAndRebuild(() => pagingModel.FirstPage());
        }

        private void QueryAndRebuild(Func<IPageChange<TItemType>> action)
        {
            // Paging and filter actions stay disabled while the query runs, so the user cannot
            // start overlapping page changes.
            view.LoadingVisible = true;
            InTransition = true;
            view.DisablePagingAndFilterActions();
            // Each query captures its own start time. Only the callback whose time still matches
            // lastRebuildTime, which belongs to the newest query, draws its page and re-enables the
            // controls. Older results are dropped.
            lastRebuildTime = DateTime.Now;
            DateTime delegateLastRebuildTime = lastRebuildTime;
            this.ASyncInvoke(action, change =>
            {
                if (delegateLastRebuildTime != lastRebuildTime) // Ignore
                    return;
                RebuildView(change, false);
                view.AfterRebuildView();
                InTransition = false;
                view.LoadingVisible = false;
                view.EnableFilterActions();
            }, e =>
            {
                // Handle error appropriately.
                logger.Error("enountered exception", e);
                // The error path always leaves the transition and re-enables the filter actions,
                // whichever query failed, and then shows the fault.
                InTransition = false;
                view.LoadingVisible = false;
                view.EnableFilterActions();
                FauleExceptionDialogHelper.DisplayFaultException(e, snapin);
            });
        }

        public virtual void RebuildView()
        {
            // The page is re-queried with the model's current index, sort and filters.
            QueryAndRebuild(() => pagingModel.RunLastQuery());
        }

        private void EnablePrevPageActionOnChange()
        {
            bool enabled = (pageIndex != 1); // Enable back button if this isn't the first page.
            view.EnableTreeViewPrevPageAction(enabled);
        }

        private void EnableFirstPageOnChange()
        {
            bool enabled = (pageIndex != 1); // Enable first page button if this isn't the first page.
            view.EnableTreeViewFirstPageAction(enabled);
        }

        private void EnableNextPageOnChange()
        {
            // Enable forward button or page indices forward if not at the last page.
            bool enabled = (pageIndex != pageCount);
            // Next needs both a page index below the known count and a flag from the server that
            // more elements exist.
            view.EnableTreeViewNextPageAction(enabled && nextPageAvailable);
        }

        private void EnableLastPageOnChange()
        {
            // Enable last button or page indices forward if not at the last page.
            view.EnableTreeViewLastPageAction((pageIndex != pageCount) && (pageCount != int.MaxValue));
        }

        private void EnablePageNumChangeability()
        {
            view.EnablePageNumberChangeability(pageCount != int.MaxValue);
        }

        private void RebuildView(IPageChange<TItemType> change, bool silentRebuild)
        {
            // A full rebuild stores the paging state, refreshes the buttons and refills the rows.
            // A silent one only updates the total.
            if (!silentRebuild)
            {
                pageIndex = change.PageIndex;
                pageCount = change.PageCount;
                nextPageAvailable = change.NextPageAvailable;
                UpdateViewDisplay();
                EnablePrevPageActionOnChange();
                EnableFirstPageOnChange();
                EnableNextPageOnChange();
                EnableLastPageOnChange();
                EnablePageNumChangeability();
                view.Clear();
                view.RebuildFilters(); // Rebuild filter controls with latest filter values.
                AppendListElement(change.PageElementsAfterChange);
            }
            view.SetTotalElements(change.TotalElements);
        }

        private void OnQuickSearchTextChange(string filterString)
        {
            // Put all this workin the UI context (not the view...), to be exact on one of the snapin threads
            view.ViewEnvironment.Snapin.DoInvoke(new Action(() =>
            {
                // remove empty spaces from start and end
                filterString = filterString.Trim();

                // Get out from here if empty
                if (String.IsNullOrEmpty(filterString))
                {
                    // Blank input, including input made only of spaces, clears the quick search
                    // instead of filtering.
                    QuickSearchTextChanged(null, String.Empty);
                    return;
                }

                // Split the string to words (each word has to exist)
                string[] words = filterString.Split(' ');

                // Create all the expressions
                FilterAndExpression quickSearchExpressions = FilterExpressions.And();
                FilterOrExpression atLeastOneWord;

                foreach (string word in words)
                {
                    atLeastOneWord = FilterExpressions.Or();

                    // for each column that is visible (could be quick searched on that property) and can be searchable...
                    foreach (ColumnInfo info in view.Columns)
                    {
                        // Hidden columns are skipped, so the search only matches text the user can
                        // see.
                        if (!info.Visible)
                            continue;
                        foreach (ElementProperties filterProperty in info.QuickSearchProperties)
                        {
                            ConditionallyAddFilter(word, filterProperty, atLeastOneWord);
                        }
                    }

                    quickSearchExpressions.FilterExpressions.Add(atLeastOneWord);
                }

                if (quickSearchExpressions.FilterDescriptions.Count == 0 && quickSearchExpressions.FilterExpressions.Count == 0)
                {
                    QuickSearchTextChanged(null, String.Empty);
                    return;
                }

                // Send to rebuilding and querying the server with us:
                QuickSearchTextChanged(quickSearchExpressions, filterString);
            }));
        }

        private static void ConditionallyAddFilter(string filterString, ElementProperties filterProperty,
                                                    FilterExpression exp)
        {
            IList<object> matches;
            // When the handler or parser throws, the matches come back as null. The check below
            // then returns before the null handler is used.
            IFilterSupportedActionsHandler handler = GetFilterSupportedActionsHandler(filterString, filterProperty, out matches);

            // a check for null because the filterProperty could be not hashable (eg. ByteSize...)
            if (matches == null || matches.Count == 0)
            {
                return;
            }

            // Contains is preferred when the property supports it. Otherwise equality is used for
            // each parsed match.
            if (handler.SupportedActions.Contains(QueryFilterOperator.Contains))
            {
                foreach (object match in matches)
                    exp.FilterDescriptions.Add(new FilterDescription(filterProperty, QueryFilterOperator.Contains, match));
            }
            else if (handler.SupportedActions.Contains(QueryFilterOperator.Eq))
            {
                foreach (object match in matches)
                {
                    if (match is DateTime)
                    {
                        // A date match becomes an expression covering the whole day instead of an
                        // exact timestamp.
                        FilterExpression filterExpression = FilterHelper.GetFilterExpressionForSameDate((DateTime)match,
                                                                                    QueryFilterOperator.Eq,
                                                                                    filterProperty).FilterExpression;
                        exp.FilterExpressions.Add(filterExpression);
                    }
                    else
                        exp.FilterDescriptions.Add(new FilterDescription(filterProperty, QueryFilterOperator.Eq, match));
                }
            }
        }

        private static IFilterSupportedActionsHandler GetFilterSupportedActionsHandler(string filterString, ElementProperties filterProperty, out IList<object> matches)
        {
            IFilterSupportedActionsHandler handler;
            try
            {
                // Any failure to get a handler or parser, or to parse the word, is treated as no
                // match for this property, so that column is left out of the search.
                handler = FilterSupportedActionsHandlerFactory.GetHandler(filterProperty);
                IInputParser parser = InputParserFactory.GetParser(filterProperty);
                matches = parser.Matches(filterString);
            }
            catch (Exception)
            {
                matches = null;
                return null;
            }
            return handler;
        }

        private void QuickSearchTextChanged(FilterExpression filterExpression, string filterString)
        {
            if (view.ListUserSettings != null)
            {
                // The search text is also saved in the list's user settings when the view has
                // them.
                view.ListUserSettings.PageProperties.QuickSearchString = filterString;
            }

            // The previous quick-search expression is replaced, not added to. Passing null leaves
            // no quick-search filter.
            QuickSearch.FilterExpressions.Clear();
            if (filterExpression != null)
                QuickSearch.FilterExpressions.Add(filterExpression);
            pagingModel.QuickSearchString = filterString;
            // A new search returns to the first page, because the old index may not exist in the
            // filtered result.
            pagingModel.ResetPageIndex();
            RebuildView();
        }

        private void CopySelectionToClipBoard()
        {
            view.CopyItemsToClipBoard(SelectedItems);
        }

        /// <summary>
        /// Return the ids of the items (their hash codes in this case),
        /// the derived classes should override the GetId method (because
        /// the item should have Id properties).
        /// </summary>
        /// <param name="items"></param>
        /// <returns></returns>
        protected IList<int> GetIds(IEnumerable<TItemType> items)
        {
            return items.Select(item => GetId(item)).ToList();
        }

        /// <summary>
        /// Extended GetId function that can take the getIdFunc...
        /// </summary>
        /// <typeparam name="TId"></typeparam>
        /// <param name="getIdFunc"></param>
        /// <param name="items"></param>
        /// <returns></returns>
        protected IList<TId> GetIds<TId>(Func<TItemType, TId> getIdFunc, IEnumerable<TItemType> items)
        {
            return items.Select(getIdFunc).ToList();
        }

        protected virtual int GetId(TItemType node)
        {
            // The default id is 0 for every item. Subclasses override this to return a real id.
            return default(int);
        }

        protected void RebuildAndGoToTask(string action)
        {
            // The user chooses between opening the task view and staying here. Only when staying
            // does this list rebuild, because GoToView refreshes the target view.
            bool goToTaskView = view.ShowCreateTaskMessage(action);
            if (goToTaskView)
            {
                view.GoToView(NodeType.Tasks);
                // The GoToView refresh the view
            }
            else
            {
                RebuildView();
            }
        }

        /// <summary>
        /// Commit failure default behavior
        /// </summary>
        /// <param name="e"></param>
        protected void DefaultHandleError(Exception e, ISimpleFieldWindow window)
        {
            // Only server fault exceptions are shown in the window. Any other exception is
            // rethrown.
            if (!(e is System.ServiceModel.FaultException<ManagementServerFaultCode>))
            {
                throw e;
            }
            string s = AbstractPresenter.GetErrString(e);

            window.Message = String.Empty;
            // The plain message is cleared, and the server's error text is shown instead, or an
            // empty string when there is none.
            window.ErrorMessage = s ?? String.Empty;
        }
    }
}
