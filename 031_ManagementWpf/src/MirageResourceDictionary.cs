using System;
using System.Windows;
using System.Windows.Controls;

namespace Management.Wpf
{
    /// <summary>
    /// The dialog frame that the console's windows wear (Style="{x:Static
    /// local:MirageResourceDictionary.WindowStyle}"), and the helpers that fill its parts; each
    /// helper takes the window's GetTemplateChild and does nothing where the part is missing.
    /// </summary>
    public partial class MirageResourceDictionary : ResourceDictionary
    {
        private static MirageResourceDictionary instance;

        public MirageResourceDictionary()
        {
            InitializeComponent();
        }

        public static Style WindowStyle
        {
            get
            {
                if (instance == null)
                    instance = new MirageResourceDictionary();
                return (Style)instance["MirageWindowStyle"];
            }
        }

        public static void SetWindowTitle(Func<string, DependencyObject> getTemplateChild, string title)
        {
            var text = getTemplateChild("WindowTitle") as TextBlock;
            if (text != null)
                text.Text = title;
        }

        public static void SetDescription(Func<string, DependencyObject> getTemplateChild, string description)
        {
            var text = getTemplateChild("Description") as TextBlock;
            if (text != null)
                text.Text = description;
        }

        /// <summary>
        /// Shows the warning line, or hides it for a null or empty text.
        /// </summary>
        public static void SetWarning(Func<string, DependencyObject> getTemplateChild, string warning)
        {
            var text = getTemplateChild("Warning") as TextBlock;
            if (text == null)
                return;
            text.Text = warning;
            text.Visibility = string.IsNullOrEmpty(warning) ? Visibility.Collapsed : Visibility.Visible;
        }

        public static Button GetOkButton(Func<string, DependencyObject> getTemplateChild)
        {
            return getTemplateChild("OkButton") as Button;
        }

        public static Button GetCancelButton(Func<string, DependencyObject> getTemplateChild)
        {
            return getTemplateChild("CancelButton") as Button;
        }

        public static void CollapseButtonsPanel(Func<string, DependencyObject> getTemplateChild, bool collapse)
        {
            var panel = getTemplateChild("ButtonsPanel") as UIElement;
            if (panel != null)
                panel.Visibility = collapse ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
