using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Management.ClientCommon.Controls;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Management.Wpf
{
    /// <summary>
    /// A CVD's snapshots to revert to, newest first, their times shown in the CVD's time zone;
    /// with the choice to revert the system only, and the layers of the chosen snapshot as its
    /// difference to the CVD's current base layer.
    /// </summary>
    public class SnapshotListControl : UserControl, ISnapshotListControl
    {
        private readonly ListView list = new ListView { SelectionMode = SelectionMode.Single };
        private readonly CheckBox systemOnlyCheckBox = new CheckBox { Content = "Revert the system only", Margin = new Thickness(0, 5, 0, 0) };
        private readonly TextBlock diffText = new TextBlock { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 5, 0, 0) };
        private ManagementCvdInfo cvd;

        public SnapshotListControl()
        {
            var view = new GridView();
            view.Columns.Add(new GridViewColumn { Header = "Time", DisplayMemberBinding = new Binding("Time"), Width = 160 });
            view.Columns.Add(new GridViewColumn { Header = "Machine", DisplayMemberBinding = new Binding("Archive.MachineName"), Width = 140 });
            view.Columns.Add(new GridViewColumn { Header = "Base layer", DisplayMemberBinding = new Binding("Archive.BaseImage"), Width = 140 });
            list.View = view;
            list.SelectionChanged += (s, e) =>
            {
                ShowDiffText();
                if (SelectionChanged != null)
                    SelectionChanged(SelectedSnapshot);
            };
            var layout = new DockPanel();
            DockPanel.SetDock(systemOnlyCheckBox, Dock.Bottom);
            DockPanel.SetDock(diffText, Dock.Bottom);
            layout.Children.Add(systemOnlyCheckBox);
            layout.Children.Add(diffText);
            layout.Children.Add(list);
            Content = layout;
        }

        public event Action<ExtendedArchiveInfo> SelectionChanged;

        public ExtendedArchiveInfo SelectedSnapshot
        {
            get
            {
                var row = list.SelectedItem as Row;
                return row == null ? null : row.Archive;
            }
        }

        public bool SystemOnly
        {
            get { return systemOnlyCheckBox.IsChecked == true; }
            set { systemOnlyCheckBox.IsChecked = value; }
        }

        public bool SystemOnlyEnabled
        {
            get { return systemOnlyCheckBox.IsEnabled; }
            set { systemOnlyCheckBox.IsEnabled = value; }
        }

        public void ShowDiff(bool visible)
        {
            diffText.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        public void InitSnapshotList(ICollection<ExtendedArchiveInfo> archives, TimeZoneInfo timeZoneInfo, ManagementCvdInfo cvd)
        {
            this.cvd = cvd;
            list.ItemsSource = archives
                .OrderByDescending(a => a.ArchiveTime)
                .Select(a => new Row
                {
                    Archive = a,
                    Time = timeZoneInfo == null ? a.ArchiveTime.ToLocalTime() : TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(a.ArchiveTime, DateTimeKind.Utc), timeZoneInfo)
                })
                .ToList();
        }

        private void ShowDiffText()
        {
            var snapshot = SelectedSnapshot;
            diffText.Text = snapshot == null ? string.Empty : string.Format("Base layer: {0} (CVD now: {1}); app layers: {2}",
                snapshot.BaseImage, cvd == null ? null : cvd.ActualBaseImage,
                snapshot.Layers == null ? string.Empty : string.Join(", ", snapshot.Layers.Select(l => l.ToString())));
        }

        private class Row
        {
            public ExtendedArchiveInfo Archive { get; set; }
            public DateTime Time { get; set; }
        }
    }
}
