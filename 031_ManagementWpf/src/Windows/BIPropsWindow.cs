using System.Windows;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Windows;
using Ralsalia.Common;

namespace Management.Wpf.Windows
{
    /// <summary>
    /// Read-only properties of a base or app layer, filled by the presenter through the control.
    /// </summary>
    public class BIPropsWindow : Window, IBIPropsWindow
    {
        private readonly BIPropertiesControl control = new BIPropertiesControl();

        public BIPropsWindow()
        {
            Style = MirageResourceDictionary.WindowStyle;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Width = 650;
            Height = 550;
            Content = control;
        }

        public IBIPropertiesControl BIPropertiesControl
        {
            get { return control; }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            Title = ManagementStrings.Properties();
            MirageResourceDictionary.SetWindowTitle(GetTemplateChild, Title);
            MirageResourceDictionary.CollapseButtonsPanel(GetTemplateChild, true);
        }
    }
}
