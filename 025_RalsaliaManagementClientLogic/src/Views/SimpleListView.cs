/*
 * Holds the view's default sort and filter settings and the add and clear operations on the bound
 * dataTable. Its nested collection type can make the default collection view over it re-run
 * sorting, filtering and grouping.
 */
using System.Collections.ObjectModel;
using System.Windows.Data;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Views
{
	public abstract partial class SimpleListView<T> : ManagementView, IListView<T> where T : class
	{
		public virtual void RefreshMenu()
		{
		}

		public void Clear()
		{
			// Does nothing until OnInitialize has marked the view active. Once active, it clears
			// the selection first, then empties the rows and scrolls back to the top.
			if (isViewActive)
			{
				dataListControl.ClearSelection();
				dataTable.Clear();
				dataListControl.ScrollToTop();
			}
		}

		public ElementProperties DefaultSortBy { get; protected set; }
		public ElementsOrder DefaultOrder { get; protected set; }
		protected FilterExpression DefaultApplicationFilter { get; set; }
		protected ConsolePageProperties PageProperties { get; set; }

		public void Append(T domainObject)
		{
			// Adds the object only while the view is active, but refreshes in every case.
			if (isViewActive)
			{
				dataTable.Add(domainObject);
			}

			dataTable.Refresh();
		}

		protected class CustomObservableCollection : ObservableCollection<T>
		{
			/// <summary>
			/// Refreshes the items for View.
			/// </summary>
			public void Refresh()
			{
				// The WPF default view for a list is a ListCollectionView, and view.Refresh
				// re-applies its sort, filter and grouping.
				ListCollectionView view = (ListCollectionView)CollectionViewSource.GetDefaultView(this);
				view.Refresh();
			}
		}
	}
}
