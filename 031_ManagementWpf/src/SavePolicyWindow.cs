using System.Windows;
using System.Windows.Controls;

namespace Management.Wpf
{
    /// <summary>
    /// Asks whether a changed policy is saved as the next minor version or as the next major one.
    /// </summary>
    public class SavePolicyWindow : Window
    {
        private readonly RadioButton majorButton;

        public SavePolicyWindow(string minorVersion, string majorVersion)
        {
            Title = "Save policy";
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var minorButton = new RadioButton { Content = "Save as version " + minorVersion, IsChecked = true, GroupName = "Version" };
            majorButton = new RadioButton { Content = "Save as version " + majorVersion, GroupName = "Version", Margin = new Thickness(0, 5, 0, 0) };
            var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 75 };
            var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 75, Margin = new Thickness(5, 0, 0, 0) };
            ok.Click += (s, e) => DialogResult = true;
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            var layout = new StackPanel { Margin = new Thickness(10) };
            layout.Children.Add(minorButton);
            layout.Children.Add(majorButton);
            layout.Children.Add(buttons);
            Content = layout;
        }

        /// <summary>
        /// True when the user chose the next major version.
        /// </summary>
        public bool AsMajor
        {
            get { return majorButton.IsChecked == true; }
        }
    }
}
