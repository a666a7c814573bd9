using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using Management.ClientCommon;
using Management.ClientCommon.Controls;
using Ralsalia.Common;
using Ralsalia.Management.ClientLogic.Presentation;

namespace Management.Wpf
{
    /// <summary>
    /// The console's list of domain objects: toolbar, quick search, filter rows, a ListView whose
    /// columns ColumnManagement builds, paging and a loading animation. The list views of
    /// ClientLogic drive it through IDataListContainerControl.
    /// </summary>
    public class DataListControl : UserControl, IDataListContainerControl
    {
        public readonly StackPanel Toolbar = new StackPanel { Orientation = Orientation.Horizontal };
        public readonly TextBlock ViewNameText = new TextBlock { FontWeight = FontWeights.Bold, Margin = new Thickness(4) };
        public readonly TextBox QuickSearchBox = new TextBox { MinWidth = 150, Margin = new Thickness(4, 0, 4, 0) };
        public readonly CheckBox ShowFiltersCheckBox = new CheckBox { Content = "Filters", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0) };
        public readonly Button ClearFiltersButton = new Button { Content = "Clear" };
        public readonly EditFiltersControl FiltersControl = new EditFiltersControl { Visibility = Visibility.Collapsed };
        public readonly ListView ListView = new ListView();
        public readonly GridView GridView = new GridView();
        public readonly Label Loading_Label = new Label { Content = "Loading...", Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        public readonly WindowsFormsHost loadingFilteredPictureHost = new WindowsFormsHost { Visibility = Visibility.Collapsed, Width = 32, Height = 32 };
        public readonly System.Windows.Forms.PictureBox pictureBoxLoadingNormal = new System.Windows.Forms.PictureBox();
        public readonly StackPanel PagingPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        private readonly Button firstButton = new Button { Content = "|<" };
        private readonly Button prevButton = new Button { Content = "<" };
        private readonly TextBox pageBox = new TextBox { MinWidth = 30 };
        private readonly TextBlock pageCountText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0) };
        private readonly Button nextButton = new Button { Content = ">" };
        private readonly Button lastButton = new Button { Content = ">|" };
        private readonly TextBlock countText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0) };
        private readonly ToolbarControl toolbarControl;
        private int totalElements;
        private int selectedElements;
        private bool settingQuickSearch;

        public DataListControl()
        {
            toolbarControl = new ToolbarControl(Toolbar, null);
            ListView.View = GridView;
            ListView.SelectionChanged += (s, e) => Raise(ListViewSelectionChanged);
            ListView.MouseDoubleClick += (s, e) =>
            {
                if (ListView.SelectedItem != null && RowDefaultAction != null)
                    RowDefaultAction(ListView.SelectedItem);
            };
            loadingFilteredPictureHost.Child = pictureBoxLoadingNormal;

            QuickSearchBox.TextChanged += (s, e) =>
            {
                if (!settingQuickSearch && QuickSearchTextChanged != null)
                    QuickSearchTextChanged(QuickSearchBox.Text);
            };
            ShowFiltersCheckBox.Checked += (s, e) => ShowFilters();
            ShowFiltersCheckBox.Unchecked += (s, e) => HideFilters();
            ClearFiltersButton.Click += (s, e) => Raise(ClearFiltersClick);
            firstButton.Click += (s, e) => Raise(FirstPageClick);
            prevButton.Click += (s, e) => Raise(PrevPageClick);
            nextButton.Click += (s, e) => Raise(NextPageClick);
            lastButton.Click += (s, e) => Raise(LastPageClick);
            pageBox.KeyDown += (s, e) =>
            {
                int page;
                if (e.Key == Key.Enter && int.TryParse(pageBox.Text, out page) && PagingNumberTextChanged != null)
                    PagingNumberTextChanged(page);
            };
            KeyDown += (s, e) =>
            {
                if (e.Key == Key.F5)
                    Raise(OnRefresh);
                else if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control)
                    Raise(OnCopy);
            };

            var searchBar = new DockPanel { LastChildFill = false };
            DockPanel.SetDock(Toolbar, Dock.Left);
            searchBar.Children.Add(Toolbar);
            foreach (var element in new UIElement[] { ClearFiltersButton, ShowFiltersCheckBox, QuickSearchBox })
            {
                DockPanel.SetDock(element, Dock.Right);
                searchBar.Children.Add(element);
            }
            foreach (var element in new UIElement[] { countText, firstButton, prevButton, pageBox, pageCountText, nextButton, lastButton })
                PagingPanel.Children.Add(element);

            var listArea = new Grid();
            listArea.Children.Add(ListView);
            var loading = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            loading.Children.Add(loadingFilteredPictureHost);
            loading.Children.Add(Loading_Label);
            listArea.Children.Add(loading);

            var layout = new DockPanel();
            foreach (var element in new UIElement[] { ViewNameText, searchBar, FiltersControl })
            {
                DockPanel.SetDock(element, Dock.Top);
                layout.Children.Add(element);
            }
            DockPanel.SetDock(PagingPanel, Dock.Bottom);
            layout.Children.Add(PagingPanel);
            layout.Children.Add(listArea);
            Content = layout;
        }

        public event Action OnRefresh;
        public event Action OnCopy;
        public event Action NextPageClick;
        public event Action PrevPageClick;
        public event Action LastPageClick;
        public event Action FirstPageClick;
        public event Action<string> QuickSearchTextChanged;
        public event Action<int> PagingNumberTextChanged;
        public event Action ClearFiltersClick;
        public event Action ListViewSelectionChanged;
        public event Action ListViewSourceChanged;
        public event Action<object> RowDefaultAction;

        public IEditFiltersControl EditFiltersControl
        {
            get { return FiltersControl; }
        }

        public string ViewName
        {
            set { ViewNameText.Text = value; }
        }

        public SelectionMode SelectionMode
        {
            get { return ListView.SelectionMode; }
            set { ListView.SelectionMode = value; }
        }

        public int PageIndex { set { pageBox.Text = (value + 1).ToString(); } }
        public int PageCount { set { pageCountText.Text = "/ " + value; } }
        public int TotalElements { set { totalElements = value; ShowCounts(); } }
        public int SelectedElements { set { selectedElements = value; ShowCounts(); } }

        public string QuickSearch
        {
            set { QuickSearchBox.Text = value; }
        }

        public bool LoadingVisible
        {
            set
            {
                var visibility = value ? Visibility.Visible : Visibility.Collapsed;
                Loading_Label.Visibility = visibility;
                loadingFilteredPictureHost.Visibility = visibility;
            }
        }

        public bool NextPageEnabled { set { nextButton.IsEnabled = value; } }
        public bool PrevPageEnabled { set { prevButton.IsEnabled = value; } }
        public bool FirstPageEnabled { set { firstButton.IsEnabled = value; } }
        public bool LastPageEnabled { set { lastButton.IsEnabled = value; } }
        public bool PageTextBoxEnabled { set { pageBox.IsEnabled = value; } }

        /// <summary>
        /// Marks the filters check box while the user's own filter rows are in force.
        /// </summary>
        public bool SetUserFiltersExistMark
        {
            set { ShowFiltersCheckBox.FontWeight = value ? FontWeights.Bold : FontWeights.Normal; }
        }

        /// <summary>
        /// Enables Clear while any filter, the quick search included, is in force.
        /// </summary>
        public bool SetUserOrQuickSearchFiltersExistMark
        {
            set { ClearFiltersButton.FontWeight = value ? FontWeights.Bold : FontWeights.Normal; }
        }

        public IClientContextMenu ListViewContextMenu
        {
            set { ListView.ContextMenu = ((WpfContextMenu)value).InternalContextMenu; }
        }

        public IButton AddToolbarButton(string name, ToolbarIcon icon, Action actionEventRaiser)
        {
            return toolbarControl.AddToolbarButton(name, icon, actionEventRaiser);
        }

        public IButton AddToolbarButton(int index, string name, ToolbarIcon icon, Action actionEventRaiser)
        {
            return toolbarControl.AddToolbarButton(index, name, icon, actionEventRaiser);
        }

        public void RebuildFilters()
        {
            FiltersControl.Rebuild();
        }

        /// <summary>
        /// Writes the filter rows into the view's filter; false when a row's value does not parse.
        /// </summary>
        public bool ApplyFilters(bool rebuildView)
        {
            return FiltersControl.ApplyFilters(rebuildView);
        }

        public void ScrollToTop()
        {
            if (ListView.Items.Count > 0)
                ListView.ScrollIntoView(ListView.Items[0]);
        }

        public void ApplicationClearQuickSearch()
        {
            settingQuickSearch = true;
            QuickSearchBox.Text = string.Empty;
            settingQuickSearch = false;
        }

        public IList<TItemType> GetDomainObjects<TItemType>()
        {
            return ListView.Items.OfType<TItemType>().ToList();
        }

        public void CloseAnimations()
        {
            loadingFilteredPictureHost.Dispose();
            pictureBoxLoadingNormal.Dispose();
        }

        public void SetItemsSource<TItemType>(IEnumerable<TItemType> collection)
        {
            ListView.ItemsSource = collection;
            Raise(ListViewSourceChanged);
        }

        public void SetSelected<TItemType>(TItemType item, IIdentityComparer<TItemType> identityComparer)
        {
            var match = ListView.Items.OfType<TItemType>().FirstOrDefault(i => identityComparer.Equals(i, item));
            if (match != null)
                ListView.SelectedItem = match;
        }

        /// <summary>
        /// Selects the only row when there is exactly one.
        /// </summary>
        public void SetUniqueSelected()
        {
            if (ListView.Items.Count == 1)
                ListView.SelectedIndex = 0;
        }

        public IList<TItemType> GetSelectedDomainObjects<TItemType>()
        {
            return ListView.SelectedItems.OfType<TItemType>().ToList();
        }

        public void ClearSelection()
        {
            ListView.UnselectAll();
        }

        public void SetSelectionModeExtended()
        {
            ListView.SelectionMode = SelectionMode.Extended;
        }

        public void SetExtendedSelectionMode()
        {
            ListView.SelectionMode = SelectionMode.Extended;
        }

        public int SelectedItemsCount()
        {
            return ListView.SelectedItems.Count;
        }

        public IColumnManagement InitColumnManagement(Action revertToDefaultColumnsAction, Action<ColumnInfo, ElementsOrder> onSortAction)
        {
            var columnManagement = new ColumnManagement(GridView.Columns);
            columnManagement.RevertToDefaultColumns += revertToDefaultColumnsAction;
            columnManagement.OnSortClick += onSortAction;
            return columnManagement;
        }

        public void SelectItem<TItemType>(TItemType item)
        {
            if (ListView.SelectionMode == SelectionMode.Single)
                ListView.SelectedItem = item;
            else if (!ListView.SelectedItems.Contains(item))
                ListView.SelectedItems.Add(item);
        }

        public void UnSelectItem<TItemType>(TItemType item)
        {
            if (ListView.SelectionMode == SelectionMode.Single)
            {
                if (Equals(ListView.SelectedItem, item))
                    ListView.SelectedItem = null;
            }
            else
            {
                ListView.SelectedItems.Remove(item);
            }
        }

        public void ShowFilters()
        {
            FiltersControl.Visibility = Visibility.Visible;
            ShowFiltersCheckBox.IsChecked = true;
        }

        public void HideFilters()
        {
            FiltersControl.Visibility = Visibility.Collapsed;
            ShowFiltersCheckBox.IsChecked = false;
        }

        public void Dispose()
        {
            CloseAnimations();
        }

        private void ShowCounts()
        {
            countText.Text = string.Format("{0} items, {1} selected", totalElements, selectedElements);
        }

        private static void Raise(Action handler)
        {
            if (handler != null)
                handler();
        }
    }
}
