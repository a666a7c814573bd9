/*
 * A WPF control keeps a working list of CVD info objects, shows it in a list view and turns its
 * buttons into parameterless events for outside code. The add, remove and clear buttons only raise
 * events. The public AddCvds, Remove and Clear methods change the backing ObservableCollection,
 * and each change raises ValuesChanged. Row selection raises ValuesSelectionChanged, and
 * SelectionCvds and Values return new lists rather than the live collection. InitColumns builds
 * the grid columns, and HideCvdCollections swaps the tabbed layout for a single CVD list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Management.ClientCommon;
using Management.ClientCommon.Controls;
using Ralsalia.Common;
using Ralsalia.Management.Common;


namespace Management.Wpf
{
    public partial class CvdsSelectionControl : ICvdsSelectionControl
    {
        public event Action AddCvdsToSelectionClick;
        public event Action AddCollectionCvdsToSelectionClick;
        public event Action ClearCvdSelectionClick;
        public event Action RemoveCvdsFromSelectionClick;
        public event Action ShowCollectionsTabFirstTime;
        public event Action ExportProgramFilesDiffClick;
        public event Action ValuesChanged;
        public event Action ValuesSelectionChanged;

        #region Private members

        /// <summary>
        /// Set on the first selection of the collections tab, so ShowCollectionsTabFirstTime is
        /// raised at most once per control instance.
        /// </summary>
        private bool showCollectionsTabFired;
        /// <summary>
        /// Once true, AddButtonClick treats every click as adding CVDs, because the collections tab
        /// is no longer shown.
        /// </summary>
        private bool hideCvdCollections;

        /// <summary>
        /// Backing store for SelectedCVDsListView; the constructor's CollectionChanged handler
        /// turns every add, remove or clear into ValuesChanged.
        /// </summary>
        private readonly ObservableCollection<ManagementCvdInfo> managementCvdInfos;

        #endregion


        public CvdsSelectionControl()
        {
            InitializeComponent();

            managementCvdInfos = new ObservableCollection<ManagementCvdInfo>();
            // Fires per change, so AddCvds adding three new items raises ValuesChanged three
            // times, while Clear raises it once.
            managementCvdInfos.CollectionChanged += (sender, e) => OnValuesChanged();
            SelectedCVDsListView.ItemsSource = managementCvdInfos;
            SelectedCVDsListView.SelectionChanged += (sender1, e1) => OnValuesSelectionChanged();
            CvdsListControl.MouseDoubleClick += OnCvdDoubleClick;

            // The setters only write IsEnabled, so these buttons stay disabled until outside code
            // enables them.
            AddCvdsButtonEnable = false;
            RemoveCvdsButtonEnable = false;
            ClearCvdsButtonEnable = false;
        }

        /// <summary>
        /// Bindings are property names resolved at runtime against each item, so a misspelled name
        /// leaves the column blank rather than failing to compile.
        /// </summary>
        public void InitColumns()
        {
            var myGridView = new GridView { AllowsColumnReorder = false };

            CreateColumn(myGridView, ManagementStrings.Id(), "PvdId", 80);
            CreateColumn(myGridView, ManagementStrings.Name(), "Name", 140);
            CreateColumn(myGridView, ManagementStrings.UserName(), "Username", 140);
            CreateColumn(myGridView, ManagementStrings.BaseLayer(), "ActualBaseImage", 140);
            CreateColumn(myGridView, ManagementStrings.Vendor(), "VendorName", 125);
            CreateColumn(myGridView, ManagementStrings.Model(), "ContainerModelName", 125);

            SelectedCVDsListView.View = myGridView;
        }


        /// <summary>
        /// Each cell is a TextBlock bound to the named property and trimmed with an ellipsis when
        /// wider than the column; the template is built in code with FrameworkElementFactory
        /// instead of XAML.
        /// </summary>
        private static void CreateColumn(GridView myGridView, string header, string binding, int width)
        {
            var cellDataTemplate = new DataTemplate();
            var myGridViewColumn = new GridViewColumn { Header = header, Width = width };
            var cellFactory = new FrameworkElementFactory(typeof(TextBlock));

            cellFactory.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            cellFactory.SetBinding(TextBlock.TextProperty, new Binding(binding));

            cellDataTemplate.VisualTree = cellFactory;
            myGridViewColumn.CellTemplate = cellDataTemplate;

            myGridView.Columns.Add(myGridViewColumn);
        }

        public void ShowProgramFilesDiffButton(bool show)
        {
            // Hidden, unlike Collapsed, keeps the button's layout space, so neighbouring elements
            // do not move.
            ProgramFilesDiffButton.Visibility = show ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// Passing false does nothing, so a later call cannot restore the tabs once they are
        /// removed.
        /// </summary>
        public void HideCvdCollections(bool hide)
        {
            if (!hide)
                return;
            
            hideCvdCollections = true;

            // The list control must leave the tab's content first, because a WPF element can have
            // only one logical parent and adding it to the holder while still parented would
            // throw.
            CVDTab.Content = null;
            CvdsAndCollectionsContentHolder.Children.Remove(CvdTabControl);
            CvdsAndCollectionsContentHolder.Children.Add(CvdsListControl);
            CvdsListControl.BorderThickness = new Thickness(2.0);
        }

        #region Event handling

        /// <summary>
        /// Raises ValuesSelectionChanged first and then AddCvdsToSelectionClick, in that order.
        /// </summary>
        private void OnCvdDoubleClick(object sender, RoutedEventArgs e)
        {
            OnValuesSelectionChanged();
            OnAddCvdsToSelection();
        }

        private void AddButtonClick(object sender, RoutedEventArgs e)
        {
            // When the CVD tab is selected or the tabs are gone, single CVDs are added; otherwise
            // the collections tab is active and a collection's CVDs are requested.
            if (CVDTab.IsSelected || hideCvdCollections)
            {
                OnAddCvdsToSelection();
            }
            else
            {
                OnAddCollectionToSelection();
            }
        }

        private void OnAddCvdsToSelection()
        {
            if (AddCvdsToSelectionClick != null)
                AddCvdsToSelectionClick();
        }

        private void OnAddCollectionToSelection()
        {
            if (AddCollectionCvdsToSelectionClick != null)
                AddCollectionCvdsToSelectionClick();
        }


        private void ClearButtonClick(object sender, RoutedEventArgs e)
        {
            if (ClearCvdSelectionClick != null)
                ClearCvdSelectionClick();
        }

        private void RemoveButtonClick(object sender, RoutedEventArgs e)
        {
            if (RemoveCvdsFromSelectionClick != null)
                RemoveCvdsFromSelectionClick();
        }

        private void CollectionsTabItemSelected(object sender, RoutedEventArgs e)
        {
            // The flag is set even when there is no subscriber, so a handler attached later never
            // receives the first-time event.
            if (!showCollectionsTabFired && ShowCollectionsTabFirstTime != null)
                ShowCollectionsTabFirstTime();

            showCollectionsTabFired = true;
        }

        private void ProgramFilesDiffClick(object sender, RoutedEventArgs e)
        {
            if (ExportProgramFilesDiffClick != null)
                ExportProgramFilesDiffClick();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Exposes the inner list controls so outside code can fill and read them.
        /// </summary>
        public IDataListContainerControl GetCvdListViewControl
        {
            get { return CvdsListControl; }
        }

        public IDataListContainerControl GetCollectionsListViewControl
        {
            get { return CollectionsListControl; }
        }

        public bool AddCvdsButtonEnable
        {
            set { AddButton.IsEnabled = value; }
        }

        public bool RemoveCvdsButtonEnable
        {
            set { RemoveButton.IsEnabled = value; }
        }

        public bool ClearCvdsButtonEnable
        {
            set { ClearButton.IsEnabled = value; }
        }

        public bool ProgramFilesDiffButtonEnable
        {
            set { ProgramFilesDiffButton.IsEnabled = value; }
        }

        /// <summary>
        /// Skips items that Contains finds by ManagementCvdInfo equality, so repeats within cvds
        /// are also dropped once the first copy is added.
        /// </summary>
        public void AddCvds(IList<ManagementCvdInfo> cvds)
        {
            foreach (var cvd in cvds)
            {
                if (managementCvdInfos.Contains(cvd))
                    continue;
                managementCvdInfos.Add(cvd);
            }
        }

        public void Clear()
        {
            managementCvdInfos.Clear();
        }

        /// <summary>
        /// Builds a new list of the highlighted rows in SelectedItems order; it is empty when
        /// nothing is selected.
        /// </summary>
        public IList<ManagementCvdInfo> SelectionCvds
        {
            get
            {
                IList<ManagementCvdInfo> infos = new List<ManagementCvdInfo>(SelectedCVDsListView.SelectedItems.Count);
                foreach (ManagementCvdInfo mci in SelectedCVDsListView.SelectedItems)
                    infos.Add(mci);
                return infos;
            }
        }

        /// <summary>
        /// Items not in the collection are ignored, since ObservableCollection.Remove just returns
        /// false for them.
        /// </summary>
        public void Remove(IList<ManagementCvdInfo> cvds)
        {
            foreach (var cvd in cvds)
                managementCvdInfos.Remove(cvd);
        }

        public bool Empty
        {
            get { return managementCvdInfos.Count == 0; }
        }

        /// <summary>
        /// A copy: editing the returned list does not change the control; use AddCvds or Remove
        /// instead.
        /// </summary>
        public IList<ManagementCvdInfo> Values
        {
            get { return new List<ManagementCvdInfo>(managementCvdInfos); }
        }

        #endregion

        #region Private methods

        private void OnValuesChanged()
        {
            if (ValuesChanged != null)
                ValuesChanged();
        }

        private void OnValuesSelectionChanged()
        {
            if (ValuesSelectionChanged != null)
                ValuesSelectionChanged();
        }

        #endregion


        /// <summary>
        /// Write-only; sets the text of the base image warning line.
        /// </summary>
        public string Warning
        {
            set { BaseImageCvdCountWarning.Text = value; }
        }
    }
}
