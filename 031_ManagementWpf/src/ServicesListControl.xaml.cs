/*
 * Lists the ordinary Windows services in a machine inventory. SetServices keeps each local service
 * that has a name or display name and whose Type matches one of four process-hosted service kinds,
 * then binds that list as the DataContext of ServicesList.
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
    /// Interaction logic for ServicesListControl.xaml
    /// </summary>
    public partial class ServicesListControl : UserControl
    {
        public ServicesListControl()
        {
            InitializeComponent();
        }

        public void SetServices(MachineInventory inventory)
        {
            // A null inventory or service list returns early without clearing the list bound
            // before.
            if ((inventory == null) || (inventory.LocalServices == null))
            {
                return;
            }

            ServicesList.DataContext = CreateServices(inventory.LocalServices);
        }

        private static IList<LocalService> CreateServices(IEnumerable<LocalService> services)
        {
            // An entry with both Name and DisplayName empty is dropped before its Type is checked.
            // ToList builds a fresh list each call, so the binding never sees later changes to the
            // source.
            return services.Where(service => ((!String.IsNullOrEmpty(service.Name) || !String.IsNullOrEmpty(service.DisplayName)))).
                Where(service => service.Type == (int)ServiceType.Win32OwnProcess || 
                                 service.Type == (int)ServiceType.Win32ShareProcess || 
                                 service.Type == (int)ServiceType.Win32OwnProcessInteractive ||
                                 service.Type == (int)ServiceType.Win32ShareProcessInteractive).ToList();
        }
    }
}
