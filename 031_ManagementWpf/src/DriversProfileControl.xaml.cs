/*
 * Displays driver profile information and passes a button click on to listeners. SetProfiles binds
 * the profile folders and shows the last-updated time, the click raises SetDriversClicked, and
 * SetDriversEnabled switches the drivers panel on or off.
 */
using System;
using System.Windows.Controls;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using System.Windows;
using Management.Wpf.Controls;

namespace Management.Wpf
{
    public partial class DriversProfileControl : UserControl
    {
        public DriversProfileControl()
        {
            InitializeComponent();
        }

        public void SetProfiles(ContainerDriverInfo containerDriverInfo)
        {
            ProfileFolder.DataContext = containerDriverInfo.ProfilesFolders;
            // The stored time is converted to local time before formatting.
            LastUpdateTime.Content = ManagementStrings.LastUpdated(containerDriverInfo.LastUpdated.ToLocalTime());
        }

        public event Action SetDriversClicked;
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // If there are no subscribers, the click is ignored.
            if (SetDriversClicked != null)
                SetDriversClicked();
        }

        public bool SetDriversEnabled
        {
            set { driversPanel.IsEnabled = value; }
        }
    }
}
