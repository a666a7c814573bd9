using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Forms.Integration;
using Management.ClientCommon.Controls;
using Ralsalia.Management.Common;

namespace Management.Wpf.Controls
{
    /// <summary>
    /// Chooses the app layers of a CVD: every available layer with a check box, the assigned ones
    /// checked at first; beside the list, the properties of the layer selected. Added and removed
    /// layers are the difference between the checks and the assigned layers.
    /// </summary>
    public class AppLayerSelectionControl : UserControl, IAppLayerSelectionControl
    {
        public readonly BIPropertiesControl biPropertiesControl = new BIPropertiesControl();
        public readonly Label Loading_Label = new Label { Content = "Loading...", Visibility = Visibility.Collapsed };
        public readonly WindowsFormsHost loadingFilteredPictureHost = new WindowsFormsHost { Width = 32, Height = 32, Visibility = Visibility.Collapsed };
        public readonly System.Windows.Forms.PictureBox pictureBoxLoadingNormal = new System.Windows.Forms.PictureBox();
        public readonly Button ProgramFilesDiffButton = new Button { Content = "Program files difference...", HorizontalAlignment = HorizontalAlignment.Left, Visibility = Visibility.Collapsed };
        private readonly CheckBox showOnlyLatestCheckBox = new CheckBox { Content = "Show only the latest layers", IsChecked = true, Margin = new Thickness(0, 0, 0, 5) };
        private readonly ListView list = new ListView { SelectionMode = SelectionMode.Single };
        private List<Row> rows;
        private IList<BaseImageInfo> assignedApps = new List<BaseImageInfo>();

        public AppLayerSelectionControl()
        {
            loadingFilteredPictureHost.Child = pictureBoxLoadingNormal;
            var check = new FrameworkElementFactory(typeof(CheckBox));
            check.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new Binding("Selected") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            check.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler((s, e) => Raise(PaneValuesChanged)));
            var view = new GridView();
            view.Columns.Add(new GridViewColumn { CellTemplate = new DataTemplate { VisualTree = check }, Width = 30 });
            view.Columns.Add(new GridViewColumn { Header = "Layer", DisplayMemberBinding = new Binding("Layer.Name"), Width = 200 });
            view.Columns.Add(new GridViewColumn { Header = "Version", DisplayMemberBinding = new Binding("Layer.BiIdentifier.Version"), Width = 80 });
            list.View = view;
            list.SelectionChanged += (s, e) =>
            {
                var row = list.SelectedItem as Row;
                if (row == null)
                    return;
                biPropertiesControl.BaseImage = row.Layer;
                if (SelectionChanged != null)
                    SelectionChanged(row.Layer);
            };
            showOnlyLatestCheckBox.Checked += (s, e) => ShowRows();
            showOnlyLatestCheckBox.Unchecked += (s, e) => ShowRows();
            ProgramFilesDiffButton.Click += (s, e) => Raise(ExportProgramFilesDiffClick);

            var left = new DockPanel { Margin = new Thickness(0, 0, 5, 0) };
            DockPanel.SetDock(showOnlyLatestCheckBox, Dock.Top);
            left.Children.Add(showOnlyLatestCheckBox);
            left.Children.Add(list);
            var right = new DockPanel();
            var loading = new StackPanel { Orientation = Orientation.Horizontal };
            loading.Children.Add(loadingFilteredPictureHost);
            loading.Children.Add(Loading_Label);
            DockPanel.SetDock(loading, Dock.Top);
            DockPanel.SetDock(ProgramFilesDiffButton, Dock.Bottom);
            right.Children.Add(loading);
            right.Children.Add(ProgramFilesDiffButton);
            right.Children.Add(biPropertiesControl);
            var layout = new Grid();
            layout.ColumnDefinitions.Add(new ColumnDefinition());
            layout.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(right, 1);
            layout.Children.Add(left);
            layout.Children.Add(right);
            Content = layout;
        }

        public event Action PaneValuesChanged;
        public event Action<BaseImageInfo> SelectionChanged;
        public event Action ExportProgramFilesDiffClick;

        public IList<BaseImageInfo> AddedApps
        {
            get { return rows == null ? new List<BaseImageInfo>() : rows.Where(r => r.Selected && !assignedApps.Contains(r.Layer)).Select(r => r.Layer).ToList(); }
        }

        public IList<BaseImageInfo> RemovedApps
        {
            get { return rows == null ? new List<BaseImageInfo>() : assignedApps.Where(a => !rows.Any(r => r.Selected && r.Layer.Equals(a))).ToList(); }
        }

        public bool ProgramFilesDiffButtonEnable
        {
            set { ProgramFilesDiffButton.IsEnabled = value; }
        }

        public bool ShowOnlyLatestLayersChecked
        {
            get { return showOnlyLatestCheckBox.IsChecked == true; }
        }

        public void Init(IList<BaseImageInfo> availableApps, IList<BaseImageInfo> assignedApps)
        {
            this.assignedApps = assignedApps ?? new List<BaseImageInfo>();
            rows = (availableApps ?? new List<BaseImageInfo>())
                .Select(a => new Row { Layer = a, Selected = this.assignedApps.Contains(a) })
                .ToList();
            ShowRows();
        }

        public bool IsInit()
        {
            return rows != null;
        }

        public void Close()
        {
            rows = null;
            list.ItemsSource = null;
        }

        public void ShowProgramFilesDiffButton(bool show)
        {
            ProgramFilesDiffButton.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// With "only latest" a layer is listed when it is checked or no layer of the same id has
        /// a higher version.
        /// </summary>
        private void ShowRows()
        {
            if (rows == null)
                return;
            list.ItemsSource = !ShowOnlyLatestLayersChecked ? rows : rows.Where(r => r.Selected || !rows.Any(o =>
                o.Layer.BiIdentifier != null && r.Layer.BiIdentifier != null &&
                o.Layer.BiIdentifier.ID == r.Layer.BiIdentifier.ID && o.Layer.BiIdentifier.Version > r.Layer.BiIdentifier.Version)).ToList();
        }

        private static void Raise(Action handler)
        {
            if (handler != null)
                handler();
        }

        private class Row
        {
            public BaseImageInfo Layer { get; set; }
            public bool Selected { get; set; }
        }
    }
}
