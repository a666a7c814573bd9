/*
 * Contract for a paged, filterable list view. The presenter drives it through setters that can
 * only be written and listens to it through events. The presenter pushes the page index, page
 * count, totals, loading state and button enablement; the view raises paging clicks, quick-search
 * and page-number text, selection changes and row default actions in return. Items go in through
 * SetItemsSource and come out through the GetDomainObjects calls, with the item type given by the
 * caller.
 */
using System;
using System.Collections.Generic;
using Management.ClientCommon.Controls;
using Ralsalia.Management.ClientLogic.Presentation;

namespace Management.ClientCommon
{
    /// <summary>
    /// Holds control to manipulate sortable, filterable, page-able list.
    /// </summary>
    public interface IDataListContainerControl : IContainerWithToolbarControl, IContainerControl, IDisposable
    {
        IEditFiltersControl EditFiltersControl { get; }

        /// <summary>
        /// The page state can only be set, and the view never reports it back except through the
        /// paging events, so the presenter must keep its own copy.
        /// </summary>
        int PageIndex { set; }
        int PageCount { set; }
        int TotalElements { set; }
        int SelectedElements { set; }
        string QuickSearch { set; }

        event Action NextPageClick;
        event Action PrevPageClick;
        event Action LastPageClick;
        event Action FirstPageClick;
        event Action<string> QuickSearchTextChanged;
        /// <summary>
        /// Raises the typed page number as an int; the presenter decides how to move to that page.
        /// </summary>
        event Action<int> PagingNumberTextChanged;
        event Action ClearFiltersClick;
        event Action ListViewSelectionChanged;
        event Action ListViewSourceChanged;
        event Action<object> RowDefaultAction;

        bool LoadingVisible { set; }

        bool NextPageEnabled { set; }
        bool PrevPageEnabled { set; }
        bool FirstPageEnabled { set; }
        bool LastPageEnabled { set; }

        bool SetUserFiltersExistMark { set; }
        bool SetUserOrQuickSearchFiltersExistMark { set; }

        void RebuildFilters();
        void ScrollToTop();
        void ApplicationClearQuickSearch();

        /// <summary>
        /// Enables and disables all control effects
        /// (selection action state, paging, columns, etc...)
        /// </summary>
        bool IsEnabled { set; }
        IClientContextMenu ListViewContextMenu { set; }

        bool PageTextBoxEnabled { set; }

        /// <summary>
        /// The item type is chosen on each call rather than fixed by the interface.
        /// </summary>
        IList<TItemType> GetDomainObjects<TItemType>();

        void CloseAnimations();

        void SetItemsSource<TItemType>(IEnumerable<TItemType> collection);

        void SetSelected<TItemType>(TItemType item, IIdentityComparer<TItemType> identityComparer);

        void SetUniqueSelected();

        IList<TItemType> GetSelectedDomainObjects<TItemType>();

        void ClearSelection();

        void SetSelectionModeExtended();

        int SelectedItemsCount();

        /// <summary>
        /// Returns the IColumnManagement for this list; the sort callback receives a ColumnInfo and
        /// an ElementsOrder.
        /// </summary>
        IColumnManagement InitColumnManagement(Action revertToDefaultColumnsAction, Action<ColumnInfo, Ralsalia.Common.ElementsOrder> onSortAction);
        void SetExtendedSelectionMode();
        void SelectItem<TItemType>(TItemType item);
        void UnSelectItem<TItemType>(TItemType item);

        void ShowFilters();
        void HideFilters();
    }
}
