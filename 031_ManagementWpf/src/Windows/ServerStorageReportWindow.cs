using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Management.ClientCommon;
using Management.ClientCommon.Windows;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Management.Wpf.Windows
{
    /// <summary>
    /// Names a storage usage report and picks the volumes it covers.
    /// </summary>
    public class ServerStorageReportWindow : Window, IServerStorageReportWindow
    {
        private readonly TextBox reportName = new TextBox();
        private readonly DataListMiniControl volumes = new DataListMiniControl { Height = 250 };
        private Button okButton;
        private bool enableOkButton;

        public ServerStorageReportWindow()
        {
            FormRows.SetDialogStyle(this);
            volumes.SelectionMode = SelectionMode.Extended;
            Content = FormRows.Create(
                ManagementStrings.ReportName(), reportName,
                null, new Label { Content = ManagementStrings.SelectTheVolumesForTheReport() },
                null, volumes);
            reportName.TextChanged += (sender, e) => Raise(ReportNameChanged);
            volumes.ListViewSelectionChanged += () => Raise(VolumeSelectionChanged);
        }

        private static void Raise(Action handler)
        {
            if (handler != null)
                handler();
        }

        public string ReportName
        {
            get { return reportName.Text.Trim(); }
        }

        public event Action OnCommit;

        public event Action ReportNameChanged;

        public event Action VolumeSelectionChanged;

        public bool EnableOkButton
        {
            set
            {
                enableOkButton = value;
                if (okButton != null)
                    okButton.IsEnabled = value;
            }
        }

        public IList<VolumeWithCvdCount> Volumes
        {
            get { return volumes.GetSelectedDomainObjects<VolumeWithCvdCount>(); }
        }

        public IContainerControl VolumeSelectionControl
        {
            get { return volumes; }
        }

        public string ErrorMessage
        {
            set { MirageResourceDictionary.SetWarning(GetTemplateChild, value); }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            Title = ManagementStrings.StorageUsageReport();
            MirageResourceDictionary.SetWindowTitle(GetTemplateChild, Title);
            okButton = MirageResourceDictionary.GetOkButton(GetTemplateChild);
            okButton.IsEnabled = enableOkButton;
            okButton.Click += (sender, e) => Raise(OnCommit);
        }
    }
}
