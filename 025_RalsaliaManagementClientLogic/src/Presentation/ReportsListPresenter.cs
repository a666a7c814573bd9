namespace Ralsalia.Management.ClientLogic.Presentation
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using global::Management.ClientCommon;
    using global::Management.ClientCommon.Presenters;
    using Ralsalia.Common;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.ClientLogic.Views;
    using Ralsalia.Management.Common;
    using System.Windows.Forms;

    /// <summary>
    /// A presenter for the Reports list window. handles interactions between the user interface
    /// and the Ralsalia management server.
    /// </summary>
    public class ReportsListPresenter : SimpleListPresenter<ReportInfo>
    {
        /// <summary>
        /// The report list view
        /// </summary>
        private readonly IReportsListView reportsView;

        /// <summary>
        /// The management api
        /// </summary>
        private readonly IManagementApi managementAPI;

        /// <summary>
        /// The file services
        /// </summary>
        private readonly IFileServices fileServices;

        /// <summary>
        /// The type of report that will be displayed by the list view
        /// </summary>
        private readonly ReportType reportType;

        /// <summary>
        /// Initializes a new instance of the <see cref="ReportsListPresenter"/> class.
        /// </summary>
        /// <param name="view">The list view.</param>
        /// <param name="managementAPI">The management API.</param>
        /// <param name="pagingModel">The paging model.</param>
        /// <param name="timer">The timer.</param>
        /// <param name="fileServices">The file services.</param>
        /// <param name="reportType">Type of the report.</param>
        public ReportsListPresenter(
            IReportsListView view,
            IManagementApi managementAPI, 
            IPagingModel<ReportInfo> pagingModel,
            Timer timer,
            IFileServices fileServices,
            ReportType reportType)
            : base(view, pagingModel, timer)
        {
            // The view is kept under its narrower report interface so the report-specific events
            // below can be wired; the base presenter holds the same object as a plain list view.
            reportsView = view;
            this.managementAPI = managementAPI;
            this.fileServices = fileServices;
            this.reportType = reportType;
            
            // Each handler attached here is detached in Close, so the two lists must stay in step
            // or the view keeps this presenter alive and calls into it after closing.
            reportsView.ViewReport += ViewReport;
            reportsView.SaveHtmlReport += SaveHtmlReport;
            reportsView.SaveCsvReport += SaveCsvReport;
            reportsView.AddReport += CreateReport;
            reportsView.DeleteReports += DeleteReports;
        }

        /// <summary>
        /// Closes this view.
        /// </summary>
        public override void Close()
        {
            reportsView.ViewReport -= ViewReport;
            reportsView.SaveHtmlReport -= SaveHtmlReport;
            reportsView.SaveCsvReport -= SaveCsvReport;
            reportsView.AddReport -= CreateReport;
            reportsView.DeleteReports -= DeleteReports;
            // Handlers are detached before the base close so no view event reaches this presenter
            // while the base is tearing down.
            base.Close();
        }

        /// <summary>
        /// Saves the HTML report.
        /// </summary>
        /// <param name="reportInfo">The report info.</param>
        private void SaveHtmlReport(ReportInfo reportInfo)
        {
            SaveReport(reportInfo, ReportFormat.Html);
        }

        /// <summary>
        /// Saves the CSV report.
        /// </summary>
        /// <param name="reportInfo">The report info.</param>
        private void SaveCsvReport(ReportInfo reportInfo)
        {
            SaveReport(reportInfo, ReportFormat.Csv);
        }

        /// <summary>
        /// Saves the report.
        /// </summary>
        /// <param name="reportInfo">The report info.</param>
        /// <param name="reportFormat">The report format.</param>
        private void SaveReport(ReportInfo reportInfo, ReportFormat reportFormat)
        {
            // Only reports whose status is Done have content to fetch; other states show an error
            // and stop here.
            if (!VerifyReportDone(reportInfo))
            {
                return;
            }
            // Characters not allowed in file names are replaced with an underscore, so a name like
            // "a/b" is offered as "a_b".
            string reportName = StringUtils.ReplaceInvalidFileNameChars(reportInfo.Name, '_');
            // The chosen path is passed straight to file creation below, with no check here for a
            // cancelled dialog.
            string filename = reportsView.ShowSaveAsWindow(reportName, reportFormat == ReportFormat.Html ? "html" : "csv");
            // The content is fetched off the UI thread and the file is written in the completion
            // callback.
            ASyncInvoke(() => managementAPI.GetReportContent(reportInfo.ReportId, reportFormat), data => fileServices.CreateFile(filename, data));
        }

        /// <summary>
        /// Views the report.
        /// </summary>
        /// <param name="reportInfo">The report info.</param>
        /// <param name="reportFormat">The report format.</param>
        private void ViewReport(ReportInfo reportInfo, ReportFormat reportFormat)
        {
            if (!VerifyReportDone(reportInfo))
            {
                return;
            }
            ASyncInvoke(() => managementAPI.GetReportContent(reportInfo.ReportId, reportFormat), 
                data =>
                {
                    // Any format other than Html is opened as CSV.
                    if (reportFormat.Equals(ReportFormat.Html))
                    {
                        fileServices.OpenHtmlFile(data);
                    }
                    else
                    {
                        fileServices.OpenCsvFile(data);
                    }
                });
        }

        /// <summary>
        /// Verify that report status is Done.
        /// </summary>
        /// <param name="info">The info.</param>
        /// <returns>If report status is Failed shows error dialog and returns false.
        /// if report status is InProgress shows error dialog and returns false.
        /// else returns true, i.e. report status is Done.</returns>
        private bool VerifyReportDone(ReportInfo info)
        {
            // Done is checked first; Failed gets its own message and every other status is
            // reported as still in progress.
            if (info.Status.Equals(ReportStatus.Done))
            {
                return true;
            }
            else if (info.Status.Equals(ReportStatus.Failed))
            {
                this.snapin.ShowErrorDialog(ManagementStrings.ReportWasNotGenerated(), ManagementStrings.FailedToOpenReport());
            }
            else
            {
                this.snapin.ShowErrorDialog(ManagementStrings.ReportInProgress(), ManagementStrings.FailedToOpenReport());
            }
            return false;
        }

        /// <summary>
        /// Creates new report.
        /// </summary>
        private void CreateReport()
        {
            IReportWindowPresenter wizardPresenter = this.CreateWizardPresenter();
            // Report types without a wizard give null, and adding a report then does nothing.
            if (wizardPresenter == null)
            {
                return;
            }

            wizardPresenter.Show();
        }

        /// <summary>
        /// Deletes the reports.
        /// </summary>
        /// <param name="reportsInfo">The reportsInfo.</param>
        private void DeleteReports(IList<ReportInfo> reportsInfo)
        {
            // Nothing is sent to the server unless the user confirms.
            bool viewConfirmedDelete = reportsView.ShowConfirmDeleteMessage();
            if (!viewConfirmedDelete)
            {
                return;
            }

            // Ids are copied into a list before the async call, so the work runs on a snapshot and
            // not on the caller's collection.
            var reportsId = reportsInfo.Select(reportInfo => reportInfo.ReportId).ToList();
            // The list is rebuilt only after the delete returns, so removed reports disappear from
            // the view.
            ASyncInvoke(() => managementAPI.DeleteReports(reportsId), RebuildView);
        }

        /// <summary>
        /// Create Wizard Presenter depends on Report Type.
        /// </summary>
        /// <returns>IPresenter.</returns>
        private IReportWindowPresenter CreateWizardPresenter()
        {
            // Each wizard receives RebuildView so the list refreshes once a new report is
            // generated.
            switch (reportType)
            {
                case ReportType.StorageReport:
                {
                    return ClientEnvironment.CreateServerStorageReportWindowPresenter(this.Snapin, this.serverIP, RebuildView);
                }
                case ReportType.CvdIntegrityReport:
                {
                    return ClientEnvironment.CreateRunCvdIntegrityReportWindowPresenter(this.snapin, this.serverIP, this.managementAPI, RebuildView);
                }
                case ReportType.BIUpdateDryRunProgramLevel:
                {
                    IManagementSnapin snapin = this.Snapin;
                    Action reportRebuildView = RebuildView;
                    // Programs and module dry runs share one wizard and differ only in title,
                    // generating call and the final flag.
                    return ClientEnvironment.CreateDryRunWithLayersWizardPresenter(
                        serverIP,
                        snapin,
                        reportRebuildView,
                        ManagementStrings.ProgramsReport,
                        ManagementStrings.LayerDry_Run_ProgramsReport(),
                        (reportName, biId, addedLayerIdentifiers, removedLayerIdentifiers, cvdIds, collectionIds) =>
                            managementAPI.GenerateProgramFileCvdDiff(reportName, biId, addedLayerIdentifiers, removedLayerIdentifiers, cvdIds, collectionIds),
                        false);
                }
                case ReportType.BIUpdateDryRunModuleLevel:
                {
                    IManagementSnapin snapin = this.Snapin;
                    Action reportRebuildView = RebuildView;
                    return ClientEnvironment.CreateDryRunWithLayersWizardPresenter(
                        serverIP,
                        snapin,
                        reportRebuildView,
                        ManagementStrings.ConflictsReport,
                        ManagementStrings.LayerDry_Run_ModulesReport(),
                        (reportName, biId, addedLayerIdentifiers, removedLayerIdentifiers, cvdIds, collectionIds) =>
                            managementAPI.GenerateModuleReport(reportName, biId, addedLayerIdentifiers, removedLayerIdentifiers, cvdIds, collectionIds),
                        true);
                }
                case ReportType.DeviceHardwareReport:
                {
                    return ClientEnvironment.CreateDeviceHardwareReportWindowPresenter(this.Snapin, this.serverIP,  RebuildView);
                }
                // Unknown report types give null, which CreateReport treats as no wizard.
                default:
                {
                    return null;
                }
            }
        }
    }
}
