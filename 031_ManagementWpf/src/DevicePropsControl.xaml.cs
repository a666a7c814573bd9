/*
 * Fills a device properties view from one device's records in a single Init call made after
 * construction. Some grids bind to a DevicePropsObject wrapper and others directly to the device
 * or characteristics. The agent's site and local addresses fill text fields, and inventory data
 * goes to child controls. When showProgramFiles is false, the program, service and driver tabs are
 * collapsed and left unfilled. Init reads characteristics without a null check, so callers must
 * pass a non-null value.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Management.ClientCommon;
using Ralsalia.Common.SerializedObjects;
using System.Text;

namespace Management.Wpf
{
    public partial class DevicePropsControl : UserControl
    {
        public DevicePropsControl()
        {
            InitializeComponent();
        }

        public void Init(ContainerInfo device, ContainerCharacteristics characteristics, AgentInformation agentInfo, bool showProgramFiles, IList<AdGroupInfo> groupList)
        {
            // The wrapper pairs device and characteristics so one binding source can expose fields
            // from both records.
            var propsObj = new DevicePropsObject
            {
                ContainerCharacteristics =  characteristics,
                ContainerInfo = device
            };

            propertiesGrid1.DataContext = propsObj;
            propertiesGrid2.DataContext = device;
            characteristics12Grid.DataContext = characteristics;
            characteristics1Grid.DataContext = propsObj;

            ActiveDirectoryGroupsControl.SetGroups(groupList);
            
            // Without agent information, Site and IP keep whatever text they already have.
            if (agentInfo != null)
            {
                Site.Text = agentInfo.Site;
                var str = new StringBuilder();
                foreach (var address in agentInfo.LocalAddresses)
                {
                    // Each address becomes one line: the address, a slash, then the prefix from
                    // SubnetToCIDR, so several adapters give a multi-line IP field.
                    var prefix = IPAddressHelper.SubnetToCIDR(address.Subnet);
                    str.AppendLine(address.Address + "/" + prefix);
                }
                var str2 = str.ToString();
                IP.Text = str2.Substring(0, str2.Length);
            }
            if (characteristics.MachineInventory != null && characteristics.MachineInventory.FixedDrives != null)
            {
                driverControl.SetDrives(characteristics.MachineInventory.FixedDrives);
            }
            // When a child element asks to be brought into view, the viewer scrolls back to its
            // left edge, so horizontal position stays pinned left. Each Init call adds another
            // handler.
            ScrollViewerGeneral.RequestBringIntoView += (s, e) =>
            {
                ScrollViewerGeneral.ScrollToLeftEnd();
            };
            ScrollViewerComputerInfo.RequestBringIntoView += (s, e) =>
            {
                ScrollViewerComputerInfo.ScrollToLeftEnd();
            };
            ScrollViewerOSInfo.RequestBringIntoView += (s, e) =>
            {
                ScrollViewerOSInfo.ScrollToLeftEnd();
            };
            if (!showProgramFiles)
            {   
                ProgramFilesTab.Visibility = Visibility.Collapsed;
                ServicesTab.Visibility = Visibility.Collapsed;
                DriversTab.Visibility = Visibility.Collapsed;
            }
            else
            {
                if (characteristics.MachineInventory != null)
                {
                    ProgramsControl.SetMachineInventory(characteristics.MachineInventory);
                }

                if (characteristics.MachineInventory != null)
                {
                    ServicesControl.SetServices(characteristics.MachineInventory);
                }

                if (characteristics.MachineInventory != null)
                {
                    DriversControl.SetDrivers(characteristics.MachineInventory);
                }

                // Runs even when SecurityProducts is null; SetSecurityProducts then shows the
                // not-detected text.
                ProgramsControl.SetSecurityProducts(characteristics.SecurityProducts);
            }

        }

    }
}
