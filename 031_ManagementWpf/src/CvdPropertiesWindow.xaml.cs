/*
 * Fills and manages a properties window for one CVD record. Init binds the record to the main grid
 * and feeds the inventory, security products, AD groups, driver profiles and app layers into the
 * child controls. When not showing everything, it hides the device, Active Directory and
 * driver-library sections. The record is kept so Refresh can rebind it. The driver profile
 * control's click is relayed through this window's SetDriversClicked event, and the subscription
 * made in Init is removed when the window is closed through the IManagementWindow interface.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Management.ClientCommon.Windows;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Management.ClientCommon;
using Management.ClientCommon.Controls;


namespace Management.Wpf
{
	/// <summary>
	/// Interaction logic for CvdPropertiesWindow.xaml
	/// </summary>
	public partial class CvdPropertiesWindow: ICvdPropertiesWindow
	{
        /// <summary>
        /// Returns the XAML element CvdComment typed as the interface; the IManagementWindow.Close
        /// path closes it through this property.
        /// </summary>
        public ICVDCommentControl CvdCommentControl
        {
            get { return CvdComment; }
        }

        public ICvdUserBindingControl CvdUserBindingControl
        {
            get { return CvdUserBinding; }
        }
        
        public CvdPropertiesWindow()
        {
            this.InitializeComponent();
            this.Title = "CVD Properties";
        }

		private ManagementCvdInfo cvd;

		private ManagementCvdInfo Cvd
		{
			get { return cvd; }
		}

        /// <summary>
        /// The three inventory-based controls are filled only when inventory is non-null; otherwise
        /// they keep whatever content they had. Security products are read from managementCvdInfo
        /// unconditionally, so the record is dereferenced here.
        /// </summary>
        public void Init(ManagementCvdInfo managementCvdInfo, MachineInventory inventory, bool showAll, System.Collections.Generic.IList<AdGroupInfo> groups, ContainerDriverInfo containerDriverInfo, System.Collections.Generic.IList<BaseImageInfo> appLayers, bool layerPermissions)
        {
            cvd = managementCvdInfo;

            grid.DataContext = managementCvdInfo;

            if (inventory != null)
            {
                ProgramsControl.SetMachineInventory(inventory);
            }
            if (inventory != null)
            {
                ServicesControl.SetServices(inventory);
            }
            if (inventory != null)
            {
                DriversControl.SetDrivers(inventory);
            }

            ProgramsControl.SetSecurityProducts(managementCvdInfo.SecurityProducts);

            // When showAll is false, groups is ignored and the device sections are hidden; when
            // true, groups go to the AD control and nothing is hidden.
            if (!showAll)
            {
                DisableDeviceProperties();
            }else
            {
                ActiveDirectoryGroupsControl.SetGroups(groups);
                
            }

            if (containerDriverInfo != null)
            {
                DriversProfileControl.SetProfiles(containerDriverInfo);
            }
            // Subscribes on every Init call; the matching unsubscribe is in the
            // IManagementWindow.Close implementation.
            DriversProfileControl.SetDriversClicked += OnSetDriversClicked;


            // Permission false collapses the tab whatever appLayers holds. Permission true with
            // layers shows and fills it. Permission true with null layers leaves visibility as set
            // in XAML.
            if (layerPermissions == false)
            {
                AppLayersTab.Visibility = Visibility.Collapsed;
            }
            if (appLayers != null)
            {
                if (layerPermissions == true)
                {
                    AppLayersTab.Visibility = Visibility.Visible;
                    AppLayersViewControl.SetLayers(appLayers);
                }
            }
        }

		/// <summary>
		/// Hides the Active Directory and driver library tabs plus the listed device title labels
		/// and value boxes, leaving the rest of the form visible.
		/// </summary>
		private void DisableDeviceProperties()
        {
            this.ActiveDirectoryTab.Visibility = Visibility.Collapsed;

            TextBox[] boxs = new TextBox[]
            {
                this.DeviceVal1_1,
                this.DeviceVal1_2,
                this.DeviceVal1_3,
                this.DeviceVal1_4,
                this.DeviceVal1_5,
                this.DeviceVal1_6,
                this.DeviceVal1_7,
                this.DeviceVal1_8,
                this.DeviceVal_3_0
            };

            Label[] labels = new Label[]
            {
                this.DeviceTitle1,
                this.DeviceTitle1_1,
                this.DeviceTitle1_2,
                this.DeviceTitle1_3,
                this.DeviceTitle1_4,
                this.DeviceTitle2,
                this.DeviceTitle2_1,
                this.DeviceTitle2_1,
                this.DeviceTitle2_2,
                this.DeviceTitle2_3,
                this.DeviceTitle2_4,
                this.DeviceTitle_3_0
            };

            SetCollapsed(boxs, labels);

            this.DriverLibTab.Visibility = Visibility.Collapsed;
        }

        private static void SetCollapsed(System.Collections.Generic.IEnumerable<TextBox> boxs,
            System.Collections.Generic.IEnumerable<Label> labels)
        {
            foreach (Label l in labels)
            {
                l.Visibility = Visibility.Collapsed;
            }
            foreach (TextBox t in boxs)
            {
                t.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Setting null first makes DataContext actually change, so bindings re-read the record
        /// even though the same object is assigned again; assigning the same reference alone raises
        /// no change.
        /// </summary>
        public void Refresh()
        {
            grid.DataContext = null;
            grid.DataContext = cvd;
        }

        public event Action SetDriversClicked;

        public bool SetDriversEnabled
        {
            set { DriversProfileControl.SetDriversEnabled = value; }
        }

        /// <summary>
        /// Explicit interface implementation, so the plain Close() below calls the window's own
        /// Close rather than this method. It unhooks the Init subscription and closes the comment
        /// control first.
        /// </summary>
        void IManagementWindow.Close()
        {
            DriversProfileControl.SetDriversClicked -= OnSetDriversClicked;
            CvdCommentControl.Close();
            Close();
        }

        /// <summary>
        /// Copying the delegate to a local before the null check means a handler removed between
        /// the check and the call cannot lead to invoking null.
        /// </summary>
        private void OnSetDriversClicked()
        {
            Action drivers= SetDriversClicked;
            if (drivers != null)
            {
                drivers();
            }
        }
	}
}
