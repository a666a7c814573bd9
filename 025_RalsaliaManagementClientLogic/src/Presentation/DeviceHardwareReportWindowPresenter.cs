/*
 * Runs the dialog that requests a device hardware report. An embedded CVD selection presenter
 * supplies the chosen CVDs and collections, and its changes switch the OK button on and off. When
 * the user commits, the ids and the report name are read, the window is closed, and the generate
 * request goes through ASyncInvoke with afterClose as its completion action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Management.ClientCommon;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Windows;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Views;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public class DeviceHardwareReportWindowPresenter : AbstractPresenter, IReportWindowPresenter
    {
        private readonly IDeviceHardwareReportWindow window;
        private readonly Action afterClose;
        private readonly ICvdsSelectionPresenter cvdsSelectionPresenter;

        private readonly IManagementApi managementApi;

        public DeviceHardwareReportWindowPresenter(IDeviceHardwareReportWindow window, string serverIP, IManagementSnapin snapin, Action afterClose)
            : base(serverIP, snapin)
        {
            this.window = window;
            this.afterClose = afterClose;
            window.OnCommit += Commited;
            this.managementApi = snapin.ManagementApi(serverIP);
            this.cvdsSelectionPresenter = ClientEnvironment.CreateCvdsSelectionPresenter(serverIP, snapin, window.GetCvdsSelectionControl);
            this.cvdsSelectionPresenter.ValuesChanged += CvdsSelectionPresenterValuesChanged;

            // The program-files diff export is hidden because this dialog does not use it.
            this.cvdsSelectionPresenter.ShowProgramFilesDiffButton(false);
        }

        public override void Close()
        {
            window.OnCommit -= Commited;
            this.cvdsSelectionPresenter.ValuesChanged -= CvdsSelectionPresenterValuesChanged;
            base.Close();
        }

        private void CvdsSelectionPresenterValuesChanged()
        {
            // OK stays disabled while nothing is selected.
            window.EnableOkButton = !cvdsSelectionPresenter.Empty;
        }

        public bool Show()
        {
            var showDialog = Snapin.ShowDialog(window);
            // ShowDialog returns a nullable bool, so a null result counts as not confirmed, the
            // same as false.
            return showDialog == true;
        }

        private void Commited()
        {
            // All values are read from the window before it closes.
            var cvdInfos = cvdsSelectionPresenter.Cvds;
            var pvdIds = ToIds(cvdInfos);
            var collections = ToIds(cvdsSelectionPresenter.Collections);
            var reportName = window.ReportName;

            window.Close();

            ASyncInvoke(() => this.managementApi.GenerateDeviceHardwareReport(reportName, pvdIds, collections),
                afterClose);
        }

        /// <summary>
        /// Both overloads pre-size the list to the input count and copy the ids in order. An empty
        /// input gives an empty list.
        /// </summary>
        private static IList<PvdId> ToIds(ICollection<ManagementCvdInfo> cvdInfos)
        {
            var pvdIds = new List<PvdId>(cvdInfos.Count);
            pvdIds.AddRange(cvdInfos.Select(cvdInfo => cvdInfo.PvdId));
            return pvdIds;
        }
        private static IList<CollectionId> ToIds(ICollection<CollectionInfo> collections)
        {
            var pvdIds = new List<CollectionId>(collections.Count);
            pvdIds.AddRange(collections.Select(collectionInfo => collectionInfo.CollectionId));
            return pvdIds;
        }
    }
}
