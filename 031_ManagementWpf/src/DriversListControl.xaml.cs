/*
 * Lists the drivers in a machine inventory. SetDrivers keeps each local service that has a name or
 * display name and whose Type matches one of four driver kinds, then binds that list as the
 * DataContext of DriversList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Ralsalia.Common.SerializedObjects;

namespace Management.Wpf
{
    /// <summary>
    /// Interaction logic for DriversListControl.xaml
    /// </summary>
    public partial class DriversListControl : UserControl
    {
        public DriversListControl()
        {
            InitializeComponent();
        }

        public void SetDrivers(MachineInventory inventory)
        {
            // A null inventory or service list returns early, so whatever list was bound before
            // stays shown.
            if ((inventory == null) || (inventory.LocalServices == null))
            {
                return;
            }

            DriversList.DataContext = CreateDrivers(inventory.LocalServices);
        }

        private static IList<LocalService> CreateDrivers(IEnumerable<LocalService> drivers)
        {
            // Type is held as an int, so it is compared with each ServiceType value cast to int.
            return drivers.Where(driver => ((!String.IsNullOrEmpty(driver.Name) || !String.IsNullOrEmpty(driver.DisplayName)))).
                Where(driver => driver.Type == (int)ServiceType.KernelDriver ||
                                driver.Type == (int)ServiceType.FileSystemDriver ||
                                driver.Type == (int)ServiceType.Adapter ||
                                driver.Type == (int)ServiceType.RecognizerDriver).ToList();
        }
    }
}
