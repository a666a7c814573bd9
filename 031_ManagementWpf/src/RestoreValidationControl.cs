using System;
using System.Windows;
using System.Windows.Controls;
using Management.ClientCommon.Controls;

namespace Management.Wpf
{
    /// <summary>
    /// The compatibility validation of a restore, with the choice to restore the system only
    /// (not the user's files); wizards that choose the restore elsewhere hide that choice.
    /// </summary>
    public class RestoreValidationControl : CompatibilityValidationControl, IRestoreValidationControl
    {
        private readonly CheckBox systemOnlyCheckBox = new CheckBox { Content = "Restore the system only", Margin = new Thickness(0, 0, 0, 5) };

        public RestoreValidationControl()
        {
            var validation = (UIElement)Content;
            Content = null;
            var layout = new DockPanel();
            DockPanel.SetDock(systemOnlyCheckBox, Dock.Top);
            layout.Children.Add(systemOnlyCheckBox);
            layout.Children.Add(validation);
            Content = layout;
            systemOnlyCheckBox.Checked += (s, e) => Raise(true);
            systemOnlyCheckBox.Unchecked += (s, e) => Raise(false);
        }

        public event Action<bool> SystemOnlyRestoreSelected;

        public bool SystemOnlyRestore
        {
            get { return systemOnlyCheckBox.IsChecked == true; }
            set { systemOnlyCheckBox.IsChecked = value; }
        }

        public bool SystemOnlyEnabled
        {
            get { return systemOnlyCheckBox.IsEnabled; }
            set { systemOnlyCheckBox.IsEnabled = value; }
        }

        public void HideRestoreOptions()
        {
            systemOnlyCheckBox.Visibility = Visibility.Collapsed;
        }

        private void Raise(bool systemOnly)
        {
            if (SystemOnlyRestoreSelected != null)
                SystemOnlyRestoreSelected(systemOnly);
        }
    }
}
