/*
 * Forms the setup, paging-button and teardown part of a generic list view that shows domain
 * objects of type T in a data-list container control. InitListView copies the default columns,
 * builds the page properties, wires paging clicks and selection changes to private handlers, and
 * then gives the columns and sort state to column management. Close detaches the handlers attached
 * during initialization and drops the control. Control events are raised again as this view's own
 * events (selection, sort, paging, filter refresh), so a presenter listens to the view and not to
 * the control. The dataTable collection is the control's item source and is shared with the other
 * parts of the class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.Logger;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Views
{
	public abstract partial class SimpleListView<T> : ManagementView, IListView<T> where T : class
	{
		#region Fields/Properties

		private static readonly ILogger logger =
			LogFactory.GetLogger(typeof(SimpleListView<T>));

		/// <summary>
		/// Quick-search typing timer. It is replaced on each keystroke and disposed by Close.
		/// </summary>
		private Timer quickFilterKeyboardActivityDetectionTimer;

		protected IColumnManagement columnManagement;

		protected IDataListContainerControl dataListControl;

		protected IList<ColumnInfo> columns = new List<ColumnInfo>();

		/// <summary>
		/// Bound as the control's item source in OnInitializeControl. Additions, removals and
		/// Refresh calls on this collection are what the control displays.
		/// </summary>
		protected readonly CustomObservableCollection dataTable = new CustomObservableCollection();

		private event ListViewEventHandler<T> selectionChanged;

		public event ListViewEventHandler<T> SelectionChanged
		{
			add { selectionChanged += value; }
			remove { selectionChanged -= value; }
		}

		public event Action<string> QuickSearchTextChanged
		{
			add { quickSearchTextChanged += value; }
			remove { quickSearchTextChanged -= value; }
		}

		/// <summary>
		/// Columns a subclass shows by default. AddColumns adds their clones to Columns at init and
		/// whenever the columns are reset.
		/// </summary>
		protected abstract IList<ColumnInfo> DefaultColumns { get; }
		private event Action<string> quickSearchTextChanged;


		public bool LoadingVisible
		{
			set { dataListControl.LoadingVisible = value; }
		}

		private event Action<ElementProperties, FilterDescription, object> refreshFilterControlDataAction;

		public event Action<ElementProperties, FilterDescription, object> RefreshFilterControlDataAction
		{
			add { refreshFilterControlDataAction += value; }
			remove { refreshFilterControlDataAction -= value; }
		}

		#endregion Fields/Properties

		#region Public Methods

		public void InitFilterControl(FiltersControlRows rows)
		{
			// The user-filter mark is only set here, never cleared, so an empty row set leaves the
			// mark as it was.
			if (rows.RowDescriptions.Count > 0)
			{
				dataListControl.SetUserFiltersExistMark = true;
			}

			if (dataListControl.EditFiltersControl != null)
			{
				dataListControl.EditFiltersControl.Init(rows, GetViewColumns());
			}
		}

		/// <summary>
		/// Lists every filter property of each non-null filterable column in Columns, as int keys
		/// with display text. A column with two filter properties adds two entries.
		/// </summary>
		private DisplayEnum<int> GetViewColumns()
		{
			DisplayEnum<int> tmpReturn = new DisplayEnum<int>();

			foreach (ColumnInfo column in Columns)
			{
				if ((column != null) && column.Filterable)
				{
					foreach (ElementProperties filterProp in column.FilterProperties)
					{
						tmpReturn.Add((int)filterProp, global::Ralsalia.Management.Common.DisplayEnum.CompositeElementPropertiesStringEnum.ToString(filterProp));
					}
				}
			}
			return tmpReturn;
		}

		protected virtual void InitListView()
		{
			AddColumns(DefaultColumns);

			// PageProperties must exist before InitColumnManagement runs, because that method
			// reads its SortBy and Order.
			PageProperties = new ConsolePageProperties()
			{
				ApplicationFilter = DefaultApplicationFilter,
				SortBy = DefaultSortBy,
				Order = DefaultOrder,
				PageSize = SnapIn.Loader.PageSize
			};
			InitActions();
			InitColumnManagement();

			dataListControl.ListViewSelectionChanged += OnSelectionChanged;
		}

		protected void InitActions()
		{
			dataListControl.PagingNumberTextChanged += OnGoToPageAction;
			dataListControl.NextPageClick += OnNextPageAction;
			dataListControl.PrevPageClick += OnPrevPageAction;
			dataListControl.FirstPageClick += OnFirstPageAction;
			dataListControl.LastPageClick += OnLastPageAction;
		}

		/// <summary>
		/// Disposes any pending quick-search timer and detaches each handler attached in
		/// OnInitializeControl, InitColumns, InitListView and InitActions. It then runs
		/// InvokeClosing, and only after that nulls the control and column management.
		/// </summary>
		public override void Close()
		{
			if (quickFilterKeyboardActivityDetectionTimer != null)
			{
				quickFilterKeyboardActivityDetectionTimer.Dispose();
			}

			dataListControl.CloseAnimations();

			dataListControl.PagingNumberTextChanged -= OnGoToPageAction;
			dataListControl.NextPageClick -= OnNextPageAction;
			dataListControl.PrevPageClick -= OnPrevPageAction;
			dataListControl.FirstPageClick -= OnFirstPageAction;
			dataListControl.LastPageClick -= OnLastPageAction;
			dataListControl.RowDefaultAction -= RowDefaultAction;
			dataListControl.ListViewSelectionChanged -= OnSelectionChanged;
			dataListControl.QuickSearchTextChanged -= OnQuickSearchTextChanged;
			dataListControl.ClearFiltersClick -= ClearFiltersActionButton;
			dataListControl.EditFiltersControl.FiltersChanged -= OnFilterAction;
			dataListControl.OnRefresh -= InvokeOnRefreshAction;
			dataListControl.OnCopy -= InvokeCopyAction;

			// InvokeClosing runs while dataListControl is still set, before the fields are nulled
			// below.
			InvokeClosing();

			dataListControl = null;
			columnManagement = null;
		}

		public void EnableTreeViewNextPageAction(bool value)
		{
			dataListControl.NextPageEnabled = value;
		}

		public void EnableTreeViewPrevPageAction(bool value)
		{
			dataListControl.PrevPageEnabled = value;
		}

		public void EnableTreeViewFirstPageAction(bool value)
		{
			dataListControl.FirstPageEnabled = value;
		}

		public void EnableTreeViewLastPageAction(bool value)
		{
			dataListControl.LastPageEnabled = value;
		}

		public void EnablePageNumberChangeability(bool value)
		{
			dataListControl.PageTextBoxEnabled = value;
		}

		/// <summary>
		/// Turns off the four page buttons and the filter editor but leaves the page-number box as
		/// it is. EnableFilterActions turns back on only the filter editor.
		/// </summary>
		public void DisablePagingAndFilterActions()
		{
			dataListControl.LastPageEnabled = false;
			dataListControl.FirstPageEnabled = false;
			dataListControl.NextPageEnabled = false;
			dataListControl.PrevPageEnabled = false;
			dataListControl.EditFiltersControl.IsEnabled = false;
		}

		public void SetTotalElements(int totalElements)
		{
			dataListControl.TotalElements = totalElements;
		}

		#endregion Public Methods

		#region Protected

		/// <summary>
		/// Appends whatever Clone returns for each column, so Columns does not hold the passed
		/// entries themselves. It appends without clearing, so callers that rebuild the list clear
		/// it first.
		/// </summary>
		protected void AddColumns(IEnumerable<ColumnInfo> cols)
		{
			foreach (ColumnInfo cColumnInfo in cols)
			{
				Columns.Add(cColumnInfo.Clone());
			}
		}

		protected virtual void InitColumnManagement()
		{
			columnManagement.Init(Columns, PageProperties.SortBy, PageProperties.Order, true);
		}

		/// <summary>
		/// Pushes the current selection count to the control before raising SelectionChanged with
		/// this view as the sender.
		/// </summary>
		protected virtual void OnSelectionChanged()
		{
			dataListControl.SelectedElements = GetSelectedDomainObjects().Count;
			if (selectionChanged != null)
			{
				selectionChanged(this);
			}
		}

		/// <summary>
		/// Given to column management as the header-click callback. It forwards only the column's
		/// SortProperty and the new order to Sort subscribers.
		/// </summary>
		private void OnSortClick(ColumnInfo column, ElementsOrder newOrder)
		{
			if (sort != null)
			{
				sort(column.SortProperty, newOrder);
			}
		}

		public void CopyItemsToClipBoard(IList<T> items)
		{
			// Column management takes untyped objects, so the items are cast to object and put
			// into a new list.
			IList<object> toList = items.Cast<object>().ToList();
			columnManagement.CopyItemsToClipBoard(toList);
		}

		public void ApplicationClearQuickSearch()
		{
			dataListControl.ApplicationClearQuickSearch();
		}

		public void EnableFilterActions()
		{
			dataListControl.EditFiltersControl.IsEnabled = true;
		}

		public void SetFilterControlData(ElementProperties field, FilterDescription fd, object data, object sender)
		{
			dataListControl.EditFiltersControl.SetData(field, fd, data, sender);
		}

		/// <summary>
		/// Raises RefreshFilterControlDataAction with the field, filter description and sender, and
		/// does nothing when there are no subscribers.
		/// </summary>
		protected void RefreshFilterControlData(ElementProperties field, FilterDescription fd, object sender)
		{
			if (refreshFilterControlDataAction != null)
			{
				refreshFilterControlDataAction.Invoke(field, fd, sender);
			}
		}

		/// <summary>
		/// Default hook that does nothing, for subclasses to override.
		/// </summary>
		public virtual void GoToView(NodeType nodeType)
		{
		}

		/// <summary>
		/// Returns true without asking; subclasses may override this to show a prompt.
		/// </summary>
		public virtual bool ShowCreateTaskMessage(string action)
		{
			return true;
		}

		public virtual bool ShowConfirmActionMessage()
		{
			return true;
		}

		#endregion
	}
}
