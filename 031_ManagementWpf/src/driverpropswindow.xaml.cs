/*
 * Shows a driver's properties: the constructor hands the DriverInfo to the embedded properties
 * control. OnApplyTemplate then sets the title from ManagementStrings and collapses the template's
 * button panel, which exists only once the template is applied.
 */
using System.Windows;
using Management.ClientCommon.Windows;
using Ralsalia.Common;
using Ralsalia.Management.Common;

namespace Management.Wpf
{
    /// <summary>
    /// The driver properties dialog
    /// </summary>
    public partial class DriverPropsWindow : Window, IManagementWindow
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public DriverPropsWindow(DriverInfo driver)
        {
            this.InitializeComponent();
            this.driverPropsControl.Driver = driver;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            Title = ManagementStrings.DriverProperties();

            MirageResourceDictionary.CollapseButtonsPanel(this.GetTemplateChild, true);
        }
    }
}
