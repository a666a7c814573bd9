using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Management.Wpf.Controls
{
    /// <summary>
    /// A tree of CheckBoxTreeViewItems, each shown as a check box with its name; Checked tells
    /// the new state whenever the user clicks one.
    /// </summary>
    public class CheckBoxTreeView : TreeView
    {
        public CheckBoxTreeView()
        {
            var checkBox = new FrameworkElementFactory(typeof(CheckBox));
            checkBox.SetBinding(ToggleButton.IsCheckedProperty, new Binding("IsChecked") { Mode = BindingMode.TwoWay });
            checkBox.SetBinding(ContentControl.ContentProperty, new Binding("Name"));
            checkBox.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnItemClick));
            ItemTemplate = new HierarchicalDataTemplate { ItemsSource = new Binding("Children"), VisualTree = checkBox };
        }

        public event Action<bool> Checked;

        private void OnItemClick(object sender, RoutedEventArgs e)
        {
            var handler = Checked;
            if (handler != null)
                handler(((CheckBox)e.OriginalSource).IsChecked == true);
        }
    }
}
