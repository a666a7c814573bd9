using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Management.ClientCommon.Controls;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Management.Wpf
{
    /// <summary>
    /// The license keys of a layer's programs: one row a key, its license text editable unless
    /// read only, with an optional title and Save / Close buttons and a warning line.
    /// </summary>
    public class LicenseKeyControl : UserControl, ILicenseKeyControl
    {
        private readonly TextBlock title = new TextBlock { Text = "License keys", FontWeight = FontWeights.Bold, Visibility = Visibility.Collapsed };
        private readonly StackPanel keysPanel = new StackPanel();
        private readonly TextBlock warning = new TextBlock { Foreground = System.Windows.Media.Brushes.Red, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        private readonly StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Visibility = Visibility.Collapsed };
        private readonly List<KeyValuePair<LicenseKey, TextBox>> rows = new List<KeyValuePair<LicenseKey, TextBox>>();
        private bool readOnly;

        public LicenseKeyControl()
        {
            var save = new Button { Content = "Save", MinWidth = 75 };
            var close = new Button { Content = ManagementStrings.Close(), MinWidth = 75, Margin = new Thickness(5, 0, 0, 0) };
            save.Click += (s, e) => Raise(SaveClicked);
            close.Click += (s, e) => Raise(CloseClicked);
            buttons.Children.Add(save);
            buttons.Children.Add(close);
            var layout = new DockPanel();
            DockPanel.SetDock(title, Dock.Top);
            DockPanel.SetDock(buttons, Dock.Bottom);
            DockPanel.SetDock(warning, Dock.Bottom);
            layout.Children.Add(title);
            layout.Children.Add(buttons);
            layout.Children.Add(warning);
            layout.Children.Add(new ScrollViewer { Content = keysPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = layout;
        }

        public event Action SaveClicked;
        public event Action CloseClicked;
        public event Action KeyTextChanged;

        public void SetLicenseKeys(IList<LicenseKey> objects)
        {
            rows.Clear();
            keysPanel.Children.Clear();
            foreach (var key in objects ?? new LicenseKey[0])
            {
                var grid = new Grid { Margin = new Thickness(0, 1, 0, 1) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                var name = new TextBlock { Text = key.Name, ToolTip = key.Description, VerticalAlignment = VerticalAlignment.Center };
                var license = new TextBox { Text = key.License, IsReadOnly = readOnly };
                license.TextChanged += (s, e) => Raise(KeyTextChanged);
                Grid.SetColumn(license, 1);
                grid.Children.Add(name);
                grid.Children.Add(license);
                keysPanel.Children.Add(grid);
                rows.Add(new KeyValuePair<LicenseKey, TextBox>(key, license));
            }
        }

        /// <summary>
        /// The keys with the license text as edited.
        /// </summary>
        public IList<LicenseKey> GetAllLicenseKeys()
        {
            foreach (var row in rows)
                row.Key.License = row.Value.Text;
            return rows.Select(r => r.Key).ToList();
        }

        public void SetMode(bool isReadOnly, bool isWithSaveButtonAndTitle)
        {
            readOnly = isReadOnly;
            foreach (var row in rows)
                row.Value.IsReadOnly = isReadOnly;
            var visibility = isWithSaveButtonAndTitle ? Visibility.Visible : Visibility.Collapsed;
            title.Visibility = visibility;
            buttons.Visibility = visibility;
        }

        public void ShowWarning(bool show, string text)
        {
            warning.Text = text;
            warning.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        public void CloseWindow()
        {
            var window = Window.GetWindow(this);
            if (window != null)
                window.Close();
        }

        private static void Raise(Action handler)
        {
            if (handler != null)
                handler();
        }
    }
}
