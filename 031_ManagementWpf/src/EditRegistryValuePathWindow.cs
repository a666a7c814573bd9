using System.Windows;
using System.Windows.Controls;
using Ralsalia.Common.SerializedObjects;

namespace Management.Wpf
{
    /// <summary>
    /// Edits a registry value rule of the layer rules window in place: its key under the hive
    /// prefix and its value name; OK needs both. isHKLM tells a values-to-delete list; the window
    /// shows both kinds alike.
    /// </summary>
    public class EditRegistryValuePathWindow : Window
    {
        private readonly RegistryValuePath valuePath;
        private readonly TextBox keyBox = new TextBox { MinWidth = 300 };
        private readonly TextBox valueBox = new TextBox { MinWidth = 300 };

        public EditRegistryValuePathWindow(RegistryValuePath valuePath, string registryPrefix, bool isHKLM)
        {
            this.valuePath = valuePath;
            Title = "Registry value";
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            keyBox.Text = valuePath.KeyPath != null ? valuePath.KeyPath.Value : string.Empty;
            valueBox.Text = valuePath.ValueName;
            var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 75 };
            var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 75, Margin = new Thickness(5, 0, 0, 0) };
            TextChangedEventHandler validate = (s, e) => ok.IsEnabled = keyBox.Text.Trim().Length > 0 && valueBox.Text.Trim().Length > 0;
            keyBox.TextChanged += validate;
            valueBox.TextChanged += validate;
            validate(null, null);
            ok.Click += (s, e) =>
            {
                valuePath.KeyPath = new RegistryKeyPath { Value = keyBox.Text.Trim() };
                valuePath.ValueName = valueBox.Text.Trim();
                DialogResult = true;
            };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            var prefix = new TextBlock { Text = registryPrefix + @"\", VerticalAlignment = VerticalAlignment.Center };
            var valueLabel = new TextBlock { Text = "Value name", VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(keyBox, 1);
            Grid.SetRow(valueLabel, 1);
            Grid.SetRow(valueBox, 1);
            Grid.SetColumn(valueBox, 1);
            foreach (UIElement element in new UIElement[] { prefix, keyBox, valueLabel, valueBox })
                grid.Children.Add(element);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            var layout = new StackPanel { Margin = new Thickness(10) };
            layout.Children.Add(grid);
            layout.Children.Add(buttons);
            Content = layout;
        }

        public RegistryValuePath ValuePath
        {
            get { return valuePath; }
        }
    }
}
