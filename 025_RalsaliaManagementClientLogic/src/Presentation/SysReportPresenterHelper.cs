/*
 * Shows the dialog for collecting system reports from containers and remembers the chosen report
 * location per server in the snapin's view request arguments. ShowSysReportWindow must run before
 * any commit, because it stores the window and the caller's callback in fields. OnWindowCommit
 * reads those fields to save the entered location and then invoke the callback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Management.ClientCommon;
using Management.ClientCommon.Views;
using Management.ClientCommon.Windows;
using Ralsalia.Common;
using Ralsalia.Common.Resources;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public class SysReportPresenterHelper
    {
        private readonly IManagementSnapin snapin;
        private readonly ITreeNodeViewEnvironment environment;

        private Action<object> sysReportCommit;
        /// <summary>
        /// Holds the most recently opened window; another call to ShowSysReportWindow replaces both
        /// it and the stored callback.
        /// </summary>
        private ISysReportWindow reportWindow;

        public SysReportPresenterHelper(IManagementSnapin snapin, ITreeNodeViewEnvironment environment)
        {
            this.snapin = snapin;
            this.environment = environment;
        }

        public void ShowSysReportWindow(IList<ContainerId> containerIds, IManagementSnapin snapin, Action<object> onCommit)
        {
            string loc = snapin.GetViewRequestArgs(environment.ServerIP).SysReportLocation;
            // With no saved location the text field starts with the literal two backslashes.
            string defLoc = loc ?? @"\\";

            reportWindow = ClientEnvironment.FormFactory.CreateSysReportWindow(containerIds, ManagementStrings.CollectSysReport(),
                                                                               ManagementStrings.CollectSysReportDesc(),
                                                                               defLoc, 250);
            sysReportCommit = onCommit;
            reportWindow.OnCommit += OnWindowCommit;
            reportWindow.Closing += ReportWindowClosing;
            snapin.ShowDialog(reportWindow);
        }

        private void OnWindowCommit(object obj)
        {
            string reportLocation = reportWindow.TextField;
            // The location is saved before the callback runs, so the next dialog for this server
            // starts with it.
            snapin.GetViewRequestArgs(environment.ServerIP).SysReportLocation = reportLocation;
            sysReportCommit(obj);
        }

        private void ReportWindowClosing(object sender, CancelEventArgs e)
        {
            ((ISysReportWindow)sender).OnCommit -= sysReportCommit;
        }
    }
}
