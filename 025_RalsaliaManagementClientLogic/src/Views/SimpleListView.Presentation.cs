/*
 * Connects the data-list control to the presenter. OnInitialize runs OnInitializeControl, marks
 * the view active, then runs InitColumns and InitListView in that order, so the control, column
 * management and page properties exist before they are used. Control events for paging, filter
 * editing, clearing filters and quick search become this view's events. Quick-search text is held
 * back by a timer, so only text that stays unchanged for a short, length-dependent delay is passed
 * on. Selection, filter marks, paging display and sort adorners are set on the control from
 * PageProperties.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Views
{
	public abstract partial class SimpleListView<T> where T : class
	{
		private event Action<IManagementView> filterAction;

		public event Action<IManagementView> FilterAction
		{
			add { filterAction += value; }
			remove { filterAction -= value; }
		}

		public IList<T> DomainObjects
		{
			get { return dataListControl.GetDomainObjects<T>(); }
		}

		public IList<T> GetSelectedDomainObjects()
		{
			return dataListControl.GetSelectedDomainObjects<T>();
		}

		public void SelectDomainObject(T domainObject)
		{
			dataListControl.SelectItem(domainObject);
			dataTable.Refresh();
		}

		public void UnSelectDomainObject(T domainObject)
		{
			dataListControl.UnSelectItem(domainObject);
			dataTable.Refresh();
		}

		public void SetExtendedSelection()
		{
			dataListControl.SetExtendedSelectionMode();
		}

		public ListUserSettings ListUserSettings { get; set; }

		public void RebuildFilters()
		{
			// The combined mark is set when user filter rows exist or the quick search text is
			// non-empty. With zero rows and "ab" typed, the combined mark is true and the
			// user-filter mark is false.
			dataListControl.SetUserOrQuickSearchFiltersExistMark = PageProperties.UserFilter.RowDescriptions.Count > 0 ||
				!string.IsNullOrEmpty(PageProperties.QuickSearchString);
			dataListControl.SetUserFiltersExistMark = PageProperties.UserFilter.RowDescriptions.Count > 0;
			dataListControl.RebuildFilters();
		}

		#region ClearQuickSearch

		/// <summary>
		/// Each paging handler forwards a control click or page-number entry to the matching public
		/// event, and does nothing when that event has no subscribers.
		/// </summary>
		private void OnGoToPageAction(int pageNum)
		{
			if (goToPageAction != null)
			{
				goToPageAction(pageNum);
			}
		}

		private void OnPrevPageAction()
		{
			if (prevPageAction != null)
			{
				prevPageAction();
			}
		}

		private void OnNextPageAction()
		{
			if (nextPageAction != null)
			{
				nextPageAction();
			}
		}

		private void OnFirstPageAction()
		{
			if (firstPageAction != null)
			{
				firstPageAction();
			}
		}

		private void OnLastPageAction()
		{
			if (lastPageAction != null)
			{
				lastPageAction();
			}
		}

		private event Action<ElementProperties, ElementsOrder> sort;

		public event Action<ElementProperties, ElementsOrder> Sort
		{
			add { sort += value; }
			remove { sort -= value; }
		}

		/// <summary>
		/// The filtered flag from the control is not used; subscribers receive only this view.
		/// </summary>
		protected void OnFilterAction(bool filtered)
		{
			if (filterAction != null)
			{
				filterAction(this);
			}
		}

		/// <summary>
		/// Resets both filter marks and clears the filter editor and quick search text on the
		/// control before raising ClearFiltersAction, so listeners run after the control has been
		/// cleared.
		/// </summary>
		protected void ClearFiltersActionButton()
		{
			dataListControl.SetUserFiltersExistMark = false;
			dataListControl.SetUserOrQuickSearchFiltersExistMark = false;
			dataListControl.EditFiltersControl.ClearFilters();
			dataListControl.QuickSearch = string.Empty;
			if (ClearFiltersAction != null)
			{
				ClearFiltersAction();
			}
		}

		protected void OnQuickSearchTextChanged(string filterStr)
		{
			// Each keystroke disposes the pending timer and starts a new one, so the text is
			// submitted only after typing pauses for the whole delay.
			if (quickFilterKeyboardActivityDetectionTimer != null)
			{
				quickFilterKeyboardActivityDetectionTimer.Dispose();
				quickFilterKeyboardActivityDetectionTimer = null;
			}

			logger.DebugFormat("OnQuickSearchTextChanged called with input: {0}", filterStr);
			// One-shot timer, because the period is Infinite. Its callback runs on a thread-pool
			// thread, so QuickSearchTextChanged subscribers are invoked off the UI thread.
			quickFilterKeyboardActivityDetectionTimer = new Timer(_ =>
			{
				OnQuickSearchTextSubmitTimeout(filterStr);
			}, null, CalculateDueTimeBasedOnUserInput(filterStr), Timeout.Infinite);
		}

		/// <summary>
		/// The delay in ms shrinks as the text grows and stops changing after 5 characters. 0 chars
		/// give 500/0.625 = 800, 1 gives 500, 2 give 500/1.375 = 363, and 5 or more give 500/2.5 =
		/// 200. filterStr must not be null, since its Length is read.
		/// </summary>
		private static int CalculateDueTimeBasedOnUserInput(string filterStr)
		{
			return ((int)(500 / (Math.Min(filterStr.Length, 5) * 0.375 + 0.625)));
		}

		private void OnQuickSearchTextSubmitTimeout(string filterStr)
		{
			if (quickSearchTextChanged != null)
			{
				logger.DebugFormat("OnQuickSearchTextSubmitTimeout called with input: {0}", filterStr);
				quickSearchTextChanged(filterStr);
			}
		}

		private event Action<int> goToPageAction;

		public event Action<int> GoToPageAction
		{
			add { goToPageAction += value; }
			remove { goToPageAction -= value; }
		}

		private event Action nextPageAction;

		public event Action NextPageAction
		{
			add { nextPageAction += value; }
			remove { nextPageAction -= value; }
		}

		private event Action prevPageAction;

		public event Action PrevPageAction
		{
			add { prevPageAction += value; }
			remove { prevPageAction -= value; }
		}

		private event Action firstPageAction;

		public event Action FirstPageAction
		{
			add { firstPageAction += value; }
			remove { firstPageAction -= value; }
		}

		private event Action lastPageAction;

		public event Action LastPageAction
		{
			add { lastPageAction += value; }
			remove { lastPageAction -= value; }
		}

		public event Action ClearFiltersAction;

		public virtual void AfterRebuildView()
		{
		}

		public void UpdatePagingDisplayAndSortAdorner(int index, int count)
		{
			// The control is null after Close; in that case the paging display and sort adorner
			// are left alone.
			if (dataListControl != null)
			{
				dataListControl.PageIndex = index;
				dataListControl.PageCount = count;
				columnManagement.SetNewSortAdorner(PageProperties.SortDescription.SortBy,
					PageProperties.SortDescription.Order);
			}
		}

		#endregion ClearQuickSearch

		public override void OnShow()
		{
			// Selection is cleared before the base class shows the view.
			ClearSelection();
			base.OnShow();
		}

		private void ClearSelection()
		{
			dataListControl.ClearSelection();
		}

		public IList<ColumnInfo> Columns
		{
			get { return columns; }
		}

		/// <summary>
		/// Sets isViewActive before the column and list setup, so Append, Clear and RemoveItem
		/// change rows from here on. Returns null, so no presenter is produced here.
		/// </summary>
		public override IPresenter OnInitialize()
		{
			OnInitializeControl();
			isViewActive = true;

			InitColumns();
			InitListView();
			NotifyLoad();

			return null;
		}

		public override void OnInitializeControl()
		{
			// The container control from ViewEnvironment must implement IDataListContainerControl,
			// or the cast throws InvalidCastException.
			dataListControl = (IDataListContainerControl)ViewEnvironment.ContainerControl;
			dataListControl.SetItemsSource(dataTable);
			dataListControl.QuickSearchTextChanged += OnQuickSearchTextChanged;
			dataListControl.ClearFiltersClick += ClearFiltersActionButton;
			dataListControl.EditFiltersControl.FiltersChanged += OnFilterAction;
			dataListControl.OnRefresh += InvokeOnRefreshAction;
			dataListControl.OnCopy += InvokeCopyAction;
		}

		private void InitColumns()
		{
			// OnInitializeControl has already subscribed this handler, so it is removed first to
			// keep a single subscription, which Close removes.
			dataListControl.OnRefresh -= InvokeOnRefreshAction;
			dataListControl.OnRefresh += InvokeOnRefreshAction;

			// Given to the control as its column-reset action. It rebuilds Columns from
			// DefaultColumns and reinitializes column management with the current sort.
			Action resetRowDelegate = () =>
			{
				Columns.Clear();
				AddColumns(DefaultColumns);
				InitColumnManagement();
			};

			columnManagement = dataListControl.InitColumnManagement(resetRowDelegate, OnSortClick);
			dataListControl.RowDefaultAction += RowDefaultAction;
			// Leaves Columns empty, so AddColumns in InitListView starts from no columns.
			Columns.Clear();
		}

		/// <summary>
		/// The control passes rows untyped. The cast selects the typed overload below and throws
		/// InvalidCastException for an object that is not a T.
		/// </summary>
		private void RowDefaultAction(Object obj)
		{
			RowDefaultAction((T)obj);
		}

		/// <summary>
		/// Called for a row's default action; it does nothing unless a subclass overrides it.
		/// </summary>
		protected virtual void RowDefaultAction(T item)
		{
		}
	}
}
