#if !(IL_Build)
#pragma warning disable 1591

namespace Management.Wpf
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    using Management.ClientCommon;
    using Management.ClientCommon.Controls;

    /// <summary>
    /// Interaction logic for CommonTasksControl.xaml
    /// </summary>
    public partial class CommonTasksControl : UserControl, ICommonTasksControl
    {
        public event Action Day0Wizard;
        public event Action CaptureBaseLayerWizard;
        public event Action CaptureAppLayerWizard;
        public event Action DisasterRecoverySelection;
        public event Action RebaseWizard;
        public event Action AssignBIWizard;
        public event Action MigrateWizard;
        public event Action DeviceProvisioningWizard;
        public event Action ModifyAppLayersWizard;

        public CommonTasksControl()
        {
            InitializeComponent();
        }

        void HardwareRefreshButtonClick(object sender, RoutedEventArgs e)
        {
            if (RebaseWizard != null) RebaseWizard();
        }

        void DisasterRecoveryButtonClick(object sender, RoutedEventArgs e)
        {
            if (DisasterRecoverySelection != null) DisasterRecoverySelection();
        }

        void Day0ButtonClick(object sender, RoutedEventArgs e)
        {
            if (Day0Wizard != null) Day0Wizard();
        }

        void CaptureBaseLayerButtonClick(object sender, RoutedEventArgs e)
        {
            if (CaptureBaseLayerWizard != null) CaptureBaseLayerWizard();
        }

        void CaptureAppLayerButtonClick(object sender, RoutedEventArgs e)
        {
            if (CaptureAppLayerWizard != null) CaptureAppLayerWizard();
        }

        void AssignBIButtonClick(object sender, RoutedEventArgs e)
        {
            if (AssignBIWizard != null) AssignBIWizard();
        }

        void MigrateButtonClick(object sender, RoutedEventArgs e)
        {
            if (MigrateWizard != null) MigrateWizard();
        }

        void DeviceProvisioningClick(object sender, RoutedEventArgs e)
        {
            if (DeviceProvisioningWizard != null) DeviceProvisioningWizard();
        }

        void ModifyAppLayersButtonClick(object sender, RoutedEventArgs e)
        {
            if (ModifyAppLayersWizard != null) ModifyAppLayersWizard();
        }

        #region ICommonTasksControl Members

        public bool Day0WizardEnabled
        {
            set { this.Day0Button.IsEnabled = value; }
        }
        public bool CaptureBaseLayerWizardEnabled
        {
            set { this.captureButton.IsEnabled = value; }
        }

        public bool CaptureAppLayerWizardEnabled
        {
            set { this.captureAppLayerButton.IsEnabled = value; }
        }

        public bool RestoreWizardEnabled
        {
            set { this.restoreButton.IsEnabled = value; }
        }

        public bool RebaseWizardEnabled
        {
            set { this.rebaseButton.IsEnabled = value; }
        }

        public bool AssignBiWizardEnabled
        {
            set { this.assignButton.IsEnabled = value; }
        }

        public bool MigrateWizardEnabled
        {
            set { this.migrateButton.IsEnabled = value; }
        }

        public bool DeviceProvisioningButtonEnabled
        {
            set { deviceProvisioningButton.IsEnabled = value; }
        }

        public bool ModifyAppLayersWizardEnabled
        {
            set { modifyAppLayersButton.IsEnabled = value; }
        }

        public event Action OnRefresh;

        public event Action OnCopy;

        void InvokeOnRefresh()
        {
            var temp = this.OnRefresh;
            if (temp != null)
                temp();
        }

        void InvokeOnCopy()
        {
            var temp = this.OnCopy;
            if (temp != null)
                temp();
        }
        #endregion

        #region IContainerControl Members

        public string ViewName
        {
            set {  }
        }

        #endregion

        #region IContainerControl Members


        public IButton AddToolbarButton(string name, ToolbarIcon icon, Action actionEventRaiser)
        {
            return null;
        }

        public IButton AddToolbarButton(int index, string name, ToolbarIcon icon, Action actionEventRaiser)
        {
            return null;
        }
        #endregion
    }
}

#pragma warning restore 1591
#endif
