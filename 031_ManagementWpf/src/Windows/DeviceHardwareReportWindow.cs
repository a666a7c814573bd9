using System;
using System.Windows;
using System.Windows.Controls;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Windows;
using Ralsalia.Common;

namespace Management.Wpf.Windows
{
    /// <summary>
    /// Names a device hardware report and picks the desktops it covers.
    /// </summary>
    public class DeviceHardwareReportWindow : Window, IDeviceHardwareReportWindow
    {
        private readonly TextBox reportName = new TextBox();
        private readonly CvdsSelectionControl cvds = new CvdsSelectionControl { Height = 300 };
        private Button okButton;
        private bool enableOkButton;

        public DeviceHardwareReportWindow()
        {
            FormRows.SetDialogStyle(this);
            Content = FormRows.Create(
                ManagementStrings.ReportName(), reportName,
                null, new Label { Content = ManagementStrings.SelectTheDevicesForTheReport() },
                null, cvds);
            reportName.TextChanged += (sender, e) =>
            {
                if (ReportNameChanged != null)
                    ReportNameChanged();
            };
        }

        public string ErrorMessage
        {
            set { MirageResourceDictionary.SetWarning(GetTemplateChild, value); }
        }

        public event Action OnCommit;

        public event Action ReportNameChanged;

        public string ReportName
        {
            get { return reportName.Text.Trim(); }
        }

        public bool EnableOkButton
        {
            set
            {
                enableOkButton = value;
                if (okButton != null)
                    okButton.IsEnabled = value;
            }
        }

        public ICvdsSelectionControl GetCvdsSelectionControl
        {
            get { return cvds; }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            Title = ManagementStrings.DeviceHardwareReport();
            MirageResourceDictionary.SetWindowTitle(GetTemplateChild, Title);
            okButton = MirageResourceDictionary.GetOkButton(GetTemplateChild);
            okButton.IsEnabled = enableOkButton;
            okButton.Click += (sender, e) =>
            {
                if (OnCommit != null)
                    OnCommit();
            };
        }
    }
}
