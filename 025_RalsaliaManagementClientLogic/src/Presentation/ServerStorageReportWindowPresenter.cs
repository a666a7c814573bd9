/*
 * Runs the dialog that names a server storage report and picks its volumes, then asks the
 * management API to generate it. Window events are attached in the constructor and detached in
 * Close, and each name or volume change revalidates the OK button. On commit the choices are read,
 * the list presenter and window are closed, and generation runs asynchronously with afterClose
 * passed as the follow-up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Windows;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public class ServerStorageReportWindowPresenter : AbstractPresenter, IReportWindowPresenter
    {
        private readonly IServerStorageReportWindow window;
        private readonly IPresenter listViewPresenter;
        private readonly Action afterClose;
        private readonly IManagementApi managementAPI;

        public ServerStorageReportWindowPresenter(IServerStorageReportWindow window, string serverIP,
                                            IManagementSnapin snapin, IPresenter listViewPresenter,
                                            Action afterClose)
            : base(serverIP, snapin)
        {
            this.window = window;
            this.listViewPresenter = listViewPresenter;
            this.afterClose = afterClose;
            this.managementAPI = snapin.ManagementApi(serverIP);

            window.ReportNameChanged += ReportNameChanged;
            window.VolumeSelectionChanged += VolumeSelectionChanged;
            window.OnCommit += Commited;
        }

        public override void Close()
        {
            window.ReportNameChanged -= ReportNameChanged;
            window.VolumeSelectionChanged -= VolumeSelectionChanged;
            window.OnCommit -= Commited;
            base.Close();
        }

        private void Commited()
        {
            IList<VolumeWithCvdCount> volumes = window.Volumes;
            // Only volume ids are sent to the server; the ids and the name are copied into locals
            // before the window is closed.
            IList<int> volumeIds = (from volume in volumes
                                   select volume.Id).ToList();
            string reportName = window.ReportName;
            listViewPresenter.Close();
            window.Close();
            ASyncInvoke(delegate {
                managementAPI.GenerateServerStorageReport(reportName, volumeIds);
            }, afterClose);
        }

        private void VolumeSelectionChanged()
        {
            ValidateButtons();
        }

        private void ReportNameChanged()
        {
            ValidateButtons();
        }

        private void ValidateButtons()
        {
            string reportName = window.ReportName;
            // The name is checked before the volumes, so an empty name with no volumes shows only
            // the name message.
            if (string.IsNullOrEmpty(reportName))
            {
                window.ErrorMessage = ManagementStrings.ReportNameShouldNotBeEmpty();
                window.EnableOkButton = false;
            }
            else if (window.Volumes.Count == 0)
            {
                window.ErrorMessage = ManagementStrings.SelectAtLeastOneVolume();
                window.EnableOkButton = false;
            }
            else
            {
                window.ErrorMessage = "";
                window.EnableOkButton = true;
            }
        }

        public bool Show()
        {
            // A null dialog result counts as false, so Show returns true only when the dialog
            // reports true.
            return Snapin.ShowDialog(window).GetValueOrDefault();
        }
    }
}
