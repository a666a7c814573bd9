using System.Windows;
using System.Windows.Controls;

namespace Management.Wpf
{
    /// <summary>
    /// Asks for a registry key under the hive prefix that the layer rules list stands for;
    /// OK needs a key that is not empty. isHKLM tells a keys-to-delete list; the window shows
    /// both kinds alike.
    /// </summary>
    public class EditRegistryKeyPathWindow : Window
    {
        private readonly TextBox keyBox = new TextBox { MinWidth = 300 };

        public EditRegistryKeyPathWindow(string key, string registryPrefix, bool isHKLM)
        {
            Title = "Registry key";
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            keyBox.Text = key;
            var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 75, IsEnabled = !string.IsNullOrEmpty(key) };
            var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 75, Margin = new Thickness(5, 0, 0, 0) };
            keyBox.TextChanged += (s, e) => ok.IsEnabled = keyBox.Text.Trim().Length > 0;
            ok.Click += (s, e) => DialogResult = true;
            var row = new DockPanel();
            var prefix = new TextBlock { Text = registryPrefix + @"\", VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(prefix, Dock.Left);
            row.Children.Add(prefix);
            row.Children.Add(keyBox);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            var layout = new StackPanel { Margin = new Thickness(10) };
            layout.Children.Add(row);
            layout.Children.Add(buttons);
            Content = layout;
        }

        public string Key
        {
            get { return keyBox.Text.Trim(); }
        }
    }
}
