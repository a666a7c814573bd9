/*
 * Shows a paged, sortable list of one report type and turns toolbar, context-menu and double-click
 * actions into events. Each subclass fixes the report type, the format used for viewing, and
 * whether CSV and HTML saving are offered. OnInitialize builds a paging model over the server's
 * reports query filtered by that type, hands it to a ReportsListPresenter, and adds only the
 * actions the user's permissions allow, each starting disabled. OnSelectionChanged then enables
 * them from the current selection, and the handlers raise ViewReport, SaveHtmlReport,
 * SaveCsvReport, AddReport or DeleteReports with the selected reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Management.ClientCommon;
using Management.ClientCommon.Domain;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Management.Common;
using Ralsalia.Management.Common.DisplayEnum;
using Timer = System.Windows.Forms.Timer;

namespace Ralsalia.Management.ClientLogic.Views
{
    public abstract class ReportsListView : StandardListView<ReportInfo>, IReportsListView
    {
        /// <summary>
        /// Fixed at construction; the query filter, the presenter and the Generate toolbar rule
        /// read this field rather than the settable ReportType property.
        /// </summary>
        private readonly ReportType reportType;
        private readonly ReportFormat defaultViewFormat;
        /// <summary>
        /// Each flag decides in OnInitialize whether the matching save action is created at all; a
        /// false flag leaves that action null.
        /// </summary>
        private readonly bool allowSaveAsCsv;
        private readonly bool allowSaveAsHtml;

        /// <summary>
        /// These stay null when the user lacks the permission or the save format is not allowed,
        /// which is why OnSelectionChanged and RowDefaultAction check for null before use.
        /// </summary>
        private IClientAction viewAction;
        private IClientAction saveHtmlAction;
        /// <summary>
        /// Protected, along with OnSaveCsvAction, so derived views can reach the CSV save action.
        /// </summary>
        protected IClientAction saveCsvAction;
        private IClientAction deleteReportsAction;

        /// <summary>
        /// Set once in the constructor; changing it later does not alter the filter or the
        /// presenter, which use the readonly field.
        /// </summary>
        public ReportType ReportType { get; set; }

        [Serializable]
        public class IdColumn : IDColumnInfo<ReportInfo>
        {
			/// <summary>
			/// Keyed on REPORT_ID; OnInitialize takes this column's SortProperty as the default
			/// sort.
			/// </summary>
			public IdColumn() : base(ElementProperties.REPORT_ID) { }
            protected override string InnerCalculatePresentedString(ReportInfo item)
            {
                return item.ReportId.ToString();
            }

            /// <summary>
            /// Clone copies display name, size and visibility onto a fresh column; the other column
            /// classes here follow the same pattern.
            /// </summary>
            public override ColumnInfo Clone()
            {
                return new IdColumn
                {
                    DisplayName = DisplayName,
                    Size = Size,
                    Visible = Visible
                };
            }
        }

        [Serializable]
        public class NameColumn : GenericColumnInfo<ReportInfo>
        {
            public NameColumn() : base(ElementProperties.REPORT_NAME, 150) { }
            protected override string InnerCalculatePresentedString(ReportInfo item)
            {
                // A null name is shown as an empty string; the user name column does the same.
                return item.Name ?? string.Empty;
            }

            public override ColumnInfo Clone()
            {
                return new NameColumn
                {
                    DisplayName = DisplayName,
                    Size = Size,
                    Visible = Visible
                };
            }
        }

        [Serializable]
        public class UsernameColumn : GenericColumnInfo<ReportInfo>
        {
            public UsernameColumn() : base(ElementProperties.REPORT_USER, 150) { }
            protected override string InnerCalculatePresentedString(ReportInfo item)
            {
                return item.User ?? string.Empty;
            }

            public override ColumnInfo Clone()
            {
                return new UsernameColumn
                {
                    DisplayName = DisplayName,
                    Size = Size,
                    Visible = Visible
                };
            }
        }

        [Serializable]
        public class DetailsColumn : GenericColumnInfo<ReportInfo>
        {
            public DetailsColumn() : base(ElementProperties.REPORT_DETAILS, 400) { }
            protected override string InnerCalculatePresentedString(ReportInfo item)
            {
                // Details are returned as they are, without the empty-string substitution used for
                // name and user.
                return item.Details;
            }

            public override ColumnInfo Clone()
            {
                return new DetailsColumn
                {
                    DisplayName = DisplayName,
                    Size = Size,
                    Visible = Visible
                };
            }
        }

        [Serializable]
        public class CreationColumn : GenericColumnInfo<ReportInfo>
        {
            public CreationColumn() : base(ElementProperties.REPORT_CREATED, 150) { }
            protected override string InnerCalculatePresentedString(ReportInfo item)
            {
                // Created is converted to local time and formatted with the default DateTime
                // string of the current culture.
                return item.Created.ToLocalTime().ToString();
            }

            public override ColumnInfo Clone()
            {
                return new CreationColumn
                {
                    DisplayName = DisplayName,
                    Size = Size,
                    Visible = Visible
                };
            }
        }

        [Serializable]
        public class ReportStatusColumn : GenericColumnInfo<ReportInfo>
        {
            /// <summary>
            /// Maps numeric status values to display text; Clone hands this same instance to the
            /// copy.
            /// </summary>
            private readonly IDisplayEnum<int> display;

            public ReportStatusColumn(bool visible, IDisplayEnum<int> display)
                : base(ElementProperties.REPORT_STATUS, 100, visible)
            {
                this.display = display;
            }

            protected override string InnerCalculatePresentedString(ReportInfo item)
            {
                // The status enum is cast to int and looked up in the display mapping.
                return display.ToString((int)item.Status);
            }

            public override ColumnInfo Clone()
            {
                return new ReportStatusColumn(Visible, display)
                {
                    DisplayName = DisplayName,
                    Size = Size,
                };
            }
        }

        public class ReportInfoIdentityComparer : IIdentityComparer<ReportInfo>
        {
            /// <summary>
            /// Two null reports count as equal and a single null as unequal; otherwise equality
            /// rests only on ReportId.
            /// </summary>
            public bool Equals(ReportInfo x, ReportInfo y)
            {
                if (x == null && y == null)
                    return true;
                if (x == null || y == null)
                    return false;
                return x.ReportId.Equals(y.ReportId);
            }

            public long GetHashCode(ReportInfo obj)
            {
                // The numeric Id of the report id serves as the long hash, matching Equals, which
                // compares ReportId.
                return obj.ReportId.Id;
            }
        }

        public class ReportInfoContentComparer : DefaultContentComparer<ReportInfo>
        {
            public ReportInfoContentComparer(IListView<ReportInfo> view) : base(view)
            {
            }

            /// <summary>
            /// Hashes by ReportId alone; any comparison beyond the hash is left to
            /// DefaultContentComparer.
            /// </summary>
            public override int GetHashCode(ReportInfo obj)
            {
                return obj.ReportId.GetHashCode();
            }
        }

        public class ReportIdentityExtractor : IIdentityExtractor<ReportInfo, ReportId>
        {
            public ReportId ExtractIdentity(ReportInfo element)
            {
                // Gives the paging model the ReportId key for each row.
                return element.ReportId;
            }
        }

        protected override IList<ColumnInfo> DefaultColumns
        {
            get { return defaultColumns; }
        }

        /// <summary>
        /// The order here is the default column order; the status column is visible and takes its
        /// text from ReportStatusStringEnum.
        /// </summary>
        private readonly IList<ColumnInfo> defaultColumns = new List<ColumnInfo>
            {
                new IdColumn(),
                new NameColumn(),
                new DetailsColumn(),
                new UsernameColumn(),
                new CreationColumn(),
                new ReportStatusColumn(true, new ReportStatusStringEnum())
            };

        /// <summary>
        /// Subclasses pass fixed values, for example DeviceHardwareReportListView passes Csv with
        /// CSV saving allowed and HTML saving not allowed.
        /// </summary>
        protected ReportsListView(ReportType reportType, ReportFormat defaultViewFormat,
            bool allowSaveAsCsv, bool allowSaveAsHtml)
        {
            ReportType = reportType;
            this.reportType = reportType;
            this.defaultViewFormat = defaultViewFormat;
            this.allowSaveAsCsv = allowSaveAsCsv;
            this.allowSaveAsHtml = allowSaveAsHtml;
        }

        protected override string GetTypeName(bool isMultiple)
        {
            // Singular or plural noun handed to the base list view.
            return isMultiple ? "reports" : "report";
        }

        protected override void InitListView()
        {
            base.InitListView();
            // The list is titled with the display name of its tree node.
            dataListControl.ViewName = ViewEnvironment.GetNode().DisplayName;
            // The tree-node entry calls the same OnReportAction handler as the Generate toolbar
            // button.
            ViewEnvironment.AddTreeViewNodeAction(ManagementStrings.GenerateReport(), ManagementStrings.GenerateReport(), OnReportAction);
        }

        public override IPresenter OnInitialize()
        {
            // Set values required by abstract/virtual methods called by base.OnInitialize()
            DefaultSortBy = new IdColumn().SortProperty;
            // Descending by id puts the highest report ids first.
            DefaultOrder = ElementsOrder.DESCENDING;

            base.OnInitialize();
            // Limits the listed reports to those whose REPORT_TYPE equals this view's type.
            PageProperties.ApplicationFilter = FilterExpressions.And(
                new FilterDescription(ElementProperties.REPORT_TYPE, QueryFilterOperator.Eq, reportType));

            // The model pages over the server's reports query using PageProperties, which by now
            // carry the sort and the type filter, with identity and content comparison keyed on
            // ReportId and reflection-based copying of items.
            var reportsModel = new PagingModel<ReportInfo, ReportId>(
                SnapIn.ManagementApi(ViewEnvironment.ServerIP).CreateReportsQuery(),
                PageProperties,
                new ReportInfoIdentityComparer(),
                new ReportInfoContentComparer(this),
                new ReportIdentityExtractor(),
                new ReflectionObjectCopier<ReportInfo>());

            // A new WinForms Timer is created for each view and passed to the presenter along with
            // the file services and the report type.
            var result = new ReportsListPresenter(this, SnapIn.ManagementApi(ViewEnvironment.ServerIP), reportsModel, new Timer(), 
                ClientEnvironment.GetFileServices(), reportType);

            // With GenerateReports permission the toolbar gets a Generate button, except in layer
            // integrity report views.
            if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.GenerateReports) && reportType != ReportType.LayerIntegrityReport)
            {
                AddToolbarAction(ManagementStrings.GenerateReport(), OnReportAction, ToolbarIcon.Add);
            }
            if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.ViewReports))
            {
                // View and the save actions exist only with ViewReports permission; each starts
                // disabled until OnSelectionChanged finds a single finished report.
                viewAction = AddListViewItemContextMenuAndToolbarAction(ManagementStrings.ViewReport(), OnViewReport, ToolbarIcon.Show);
                viewAction.Enabled = false;

                if (allowSaveAsHtml)
                {
                    saveHtmlAction = AddListViewItemContextMenuAction(ManagementStrings.SaveReport(), OnSaveHtmlAction);
                    saveHtmlAction.Enabled = false;
                }

                if (allowSaveAsCsv)
                {
                    // The CSV entry is labelled as the plain save when CSV is the viewing format
                    // and as the detailed save otherwise; for example the module-level dry-run
                    // view (Html, both formats allowed) shows a save and a detailed save, while
                    // the device hardware view (Csv, CSV only) shows a single save.
                    saveCsvAction = AddListViewItemContextMenuAction(defaultViewFormat == ReportFormat.Csv
                                ? ManagementStrings.SaveReport() : ManagementStrings.SaveDetailedReport(),
                        OnSaveCsvAction);
                    saveCsvAction.Enabled = false;
                }
            }

            if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.DeleteReports))
            {
                // Delete needs DeleteReports permission and is enabled whenever at least one
                // report is selected.
                deleteReportsAction = AddListViewItemContextMenuAndToolbarAction(ManagementStrings.Delete(), OnDeleteReportsAction, ToolbarIcon.Delete);
                deleteReportsAction.Enabled = false;
            }
            return result;
        }

        private void OnReportAction()
        {
            // Each handler raises its event only when something has subscribed; with no subscriber
            // the action does nothing.
            if (AddReport != null)
                AddReport();
        }

        protected override void OnSelectionChanged()
        {
            base.OnSelectionChanged();
            var selectedItems = GetSelectedDomainObjects();
            // View and save need exactly one selected report with status Done; for example,
            // selecting two Done reports leaves view and save disabled but delete enabled.
            var selectedCompleted = selectedItems.Count == 1 && selectedItems[0].Status == ReportStatus.Done;
            if (viewAction != null)
                viewAction.Enabled = selectedCompleted;
            if (saveHtmlAction != null)
                saveHtmlAction.Enabled = selectedCompleted;
            if (saveCsvAction != null)
                saveCsvAction.Enabled = selectedCompleted;
            if (deleteReportsAction != null)
                deleteReportsAction.Enabled = selectedItems.Count > 0;
        }

        private void OnViewReport()
        {
            // Uses the first selected report and the subclass's default format; the enabling rule
            // in OnSelectionChanged limits this to a single finished report.
            if (ViewReport != null)
                ViewReport(GetSelectedDomainObjects()[0], defaultViewFormat);
        }

        private void OnSaveHtmlAction()
        {
            if (SaveHtmlReport != null)
                SaveHtmlReport(GetSelectedDomainObjects()[0]);
        }

        protected void OnSaveCsvAction()
        {
            if (SaveCsvReport != null)
                SaveCsvReport(GetSelectedDomainObjects()[0]);
        }

        private void OnDeleteReportsAction()
        {
            // All selected reports go out in one event.
            if (DeleteReports != null)
                DeleteReports((List<ReportInfo>)GetSelectedDomainObjects());
        }

        /// <summary>
        /// Double-clicking a row calls the view handler only when the view action exists and the
        /// report is Completed.
        /// </summary>
        protected override void RowDefaultAction(ReportInfo item)
        {
            if (viewAction != null && item != null && item.Status == ReportStatus.Done)
                OnViewReport();
        }

        public event Action<ReportInfo, ReportFormat> ViewReport;
        public event Action<ReportInfo> SaveHtmlReport;
        public event Action<ReportInfo> SaveCsvReport;
        public event Action AddReport;
        public event Action<IList<ReportInfo>> DeleteReports;

        public bool ShowConfirmDeleteMessage()
        {
            // Uses the first selected report's name and the selection count, so it expects at
            // least one report to be selected.
            var selectedReports = GetSelectedDomainObjects();
            return ShowConfirmDeleteMessage(selectedReports[0].Name, selectedReports.Count);
        }

        public void ShowExceedMaxReportsMessage(int maxReports)
        {
            // Shows an error that states the report limit, titled with the Generate Report text.
            SnapIn.ShowErrorDialog(ManagementStrings.ExceedMaxReports(maxReports), ManagementStrings.GenerateReport());
        }


        public string ShowSaveAsWindow(string fileName, string fileExtension)
        {
            // Returns whatever string the export window yields for the suggested file name and
            // extension.
            return ClientEnvironment.FormFactory.ShowExportProgramFilesWindow(fileName, fileExtension);
        }
    }
}
