/*
 * A WPF user control that shows a base image's properties. Its setters are write-only and fill
 * named child elements: the grid's data context, the programs, services and drivers views, and an
 * error label. Setting BaseImage also sets ControlEnabled, which hides the scroll viewer when
 * disabled. InventoryNotAvailable swaps the three inventory tabs for an offline message.
 */
using Management.ClientCommon.Controls;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common;
using Ralsalia.Management.Common;
using System.Windows;

namespace Management.Wpf
{
    /// <summary>
    /// Displays BaseImage properties
    /// </summary>
    public partial class BIPropertiesControl : System.Windows.Controls.UserControl, IBIPropertiesControl
    {
        public BIPropertiesControl()
        {
            // This must run before any setter, because the setters use named XAML elements such as
            // grid, scrollViewer and the tabs.
            InitializeComponent();
        }

        /// <summary>
        /// License Key control.
        /// </summary>
        public ILicenseKeyControl LicenseKeyControl
        {
            get
            {
                return this.licenseKeyControl;
            }
        }

        /// <summary>
        /// Set the machine inventory.
        /// </summary>
        public MachineInventory Inventory
        {
            set
            {
                // The same inventory object goes to all three child controls, and each one takes
                // its own part from it.
                this.ProgramsControl.SetMachineInventory(value);
                this.ServicesControl.SetServices(value);
                this.DriversControl.SetDrivers(value);
            }
        }
        /// <summary>
        /// Inventory not available
        /// </summary>
        public bool InventoryNotAvailable
        {
            set
            {
                // True collapses the three inventory tabs and shows the offline message. False
                // shows the tabs again, then clears and collapses the label.
                if (value == true)
                {
                    this.ProgramFilesTab.Visibility = Visibility.Collapsed;
                    this.ServicesTab.Visibility = Visibility.Collapsed;
                    this.DriversTab.Visibility = Visibility.Collapsed;
                    this.ErrorLabel.Content = ManagementStrings.SomeInformationIsMissingBecauseTheCVDVolumeIsOffline();
                    this.ErrorLabel.Visibility = Visibility.Visible;
                }
                else
                {
                    this.ProgramFilesTab.Visibility = Visibility.Visible;
                    this.ServicesTab.Visibility = Visibility.Visible;
                    this.DriversTab.Visibility = Visibility.Visible;
                    this.ErrorLabel.Content = string.Empty;
                    this.ErrorLabel.Visibility = Visibility.Collapsed;
                }
            }
        }
        /// <summary>
        /// BaseImage information
        /// </summary>
        public BaseImageInfo BaseImage
        {
            set
            {
                this.grid.DataContext = value;
                // A null image clears the binding and disables the control, which hides its
                // content. Security products are passed on only for a non-null image.
                this.ControlEnabled = value != null;
                if (value != null)
                {
                    ProgramsControl.SetSecurityProducts(value.SecurityProducts);
                }
            }
        }

        /// <summary>
        /// Determine whether this control will be enabled. When disabled, the content is hidden.
        /// </summary>
        public bool ControlEnabled
        {
            get
            {
                return this.IsEnabled;
            }
            set
            {
                // An unchanged value does nothing. When disabling, the content is hidden first;
                // when enabling, it is shown only after IsEnabled is set.
                if (value != this.IsEnabled)
                {
                    if (value == false)
                    {
                        this.scrollViewer.Visibility = Visibility.Hidden;
                        this.IsEnabled = false;
                    }
                    else
                    {
                        this.IsEnabled = true;
                        this.scrollViewer.Visibility = Visibility.Visible;
                    }
                }
            }
        }
        /// <summary>
        /// This interface member sets IsEnabled directly, unlike ControlEnabled, so the scroll
        /// viewer's visibility stays as it was.
        /// </summary>
        bool IBIPropertiesControl.IsEnabled
        {
            get { return this.IsEnabled; }
            set
            {
                this.IsEnabled = value;
            }
        }
    }
}
