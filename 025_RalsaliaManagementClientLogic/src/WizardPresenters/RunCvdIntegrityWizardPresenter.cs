/*
 * Drives a wizard that runs a CVD integrity report. The user picks CVDs in an embedded simple CVD
 * list, or they are supplied in advance through SetCvds. The user then chooses a CvdIntegrityMode,
 * names the report and reviews a summary. On commit, the report is requested from the management
 * API through ASyncInvoke. The constructor wires wizard and list events to handlers, and Close
 * removes the same handlers. The showCvdSelectionPage flag, cleared by SetCvds, changes how the
 * summary names the report and whether a go-to-report message follows the commit.
 */
namespace Ralsalia.Management.ClientLogic.WizardPresenters {
  #region Namespace Imports
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;

    using global::Management.ClientCommon;
    using global::Management.ClientCommon.Presenters;
    using global::Management.ClientCommon.Views;
    using global::Management.ClientCommon.Wizards;

    using Ralsalia.Common;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.ClientLogic.Presentation;
    using Ralsalia.Management.ClientLogic.Views;
    using Ralsalia.Management.Common;
  #endregion

    public class RunCvdIntegrityWizardPresenter : BaseWizardPresenter, IRunCvdIntegrityWizardPresenter, IReportWindowPresenter
    {
        #region Private Fields

        protected readonly IManagementSnapin managementSnapin;
        protected IRunCvdIntegrityWizard wizard;
        protected IManagementApi api;

        private readonly ISimpleCVDListView cvdListView;
        /// <summary>
        /// Set through the out parameter of InitSubView in the constructor and closed in Close.
        /// </summary>
        private readonly IPresenter cvdsPresenter;
        /// <summary>
        /// True until SetCvds runs. While false, the selection page is disabled, the summary
        /// generates the report name, and a finished commit shows the go-to-report message.
        /// </summary>
        private bool showCvdSelectionPage;
        /// <summary>
        /// Replaced as a whole on each selection change or by SetCvds; no shown code edits it in
        /// place.
        /// </summary>
        private IList<ManagementCvdInfo> selectedCvds;
        /// <summary>
        /// Invoked from the wizard's Closing handler after the embedded list view is closed.
        /// </summary>
        private readonly Action afterClose;

        #endregion
        #region Ctor

        public RunCvdIntegrityWizardPresenter(string serverIP, IManagementSnapin managementSnapin, IRunCvdIntegrityWizard wizard, IManagementApi api, Action afterClose) : base(serverIP, managementSnapin, wizard) {
            this.managementSnapin = managementSnapin;
            this.wizard = wizard;
            this.afterClose = afterClose;
            this.api = api;
            // Starts in the interactive case, where the user picks CVDs; SetCvds clears it.
            showCvdSelectionPage = true;

            this.wizard.ShowingSummaryPage += InitSummaryPage;
            this.wizard.Closing += OnClose;
            this.wizard.Init(true);

            SetUiStrings();
            // Embeds a SimpleCvdDeviceListView in the wizard's selection control. Both the
            // returned view and the out presenter must exist before the subscription below. The
            // view is closed in OnClose and the presenter in Close.
            cvdListView = ClientEnvironment.InitSubviewStrategy().InitSubView<SimpleCvdDeviceListView, ISimpleCVDListView, ManagementCvdInfo>(this.wizard.GetCvdsSelectionControl(), out cvdsPresenter, this.Snapin, serverIP);
            cvdListView.SelectionChanged += CvdListViewSelectionChanged;

            // Report name edits recheck the Next button just as selection changes do, because the
            // button rule reads both.
            this.wizard.ReportNameChanged += ReportNameValueChanged;
            // Empty until a selection change or SetCvds replaces it.
            selectedCvds = new List<ManagementCvdInfo>();
            InitRunCvdIntegrityOptions();
        }

        #endregion
        #region IPresenter Implementation

        /// <summary>
        /// Updates the selection page through the base helper, then takes the view's current
        /// selection and recomputes Next. The selection must be stored first because the button
        /// rule reads selectedCvds.
        /// </summary>
        private void CvdListViewSelectionChanged(IListView<ManagementCvdInfo> pvdListView) {
            SelectionChangedListPage<ManagementCvdInfo>(wizard.GetPage<ICVDSelectionPage>(), cvdListView, "Report name and CVD selection.");
            selectedCvds = cvdListView.GetSelectedDomainObjects();
            DetermineCvdsSelectionPageNextButtonState();
        }

        /// <summary>
        /// Removes the four handlers added in the constructor and closes the embedded presenter
        /// before the base close; the list view itself is closed in OnClose.
        /// </summary>
        public override void Close() {
            wizard.ShowingSummaryPage -= InitSummaryPage;
            wizard.ReportNameChanged -= ReportNameValueChanged;
            cvdListView.SelectionChanged -= CvdListViewSelectionChanged;
            wizard.Closing -= OnClose;
            cvdsPresenter.Close();
            
            base.Close();
        }

        /// <summary>
        /// Handles the wizard's Closing event. The CancelEventArgs is never read, so this handler
        /// never cancels the close.
        /// </summary>
        private void OnClose(object sender, CancelEventArgs e) {
            cvdListView.Close();
            afterClose.Invoke();
        }
        #endregion

        #region InitRunCvdIntegrityWizard

        private void SetUiStrings() {
            wizard.WindowTitleBaseText = ManagementStrings.RunCvdIntegrity();
            wizard.OptionsPageDescription = ManagementStrings.SelectRunCvdIntegrityOptions();
        }

        private void InitRunCvdIntegrityOptions() {
            wizard.GetRunCvdIntegrityOptionsControl().Init(ManagementStrings.CvdIntegrityOptions());
            wizard.GetPage<IRunCvdIntegrityOptionsPage>().Caption = ManagementStrings.CvdIntegrityOptions();
        }

        #region InitSummaryPage

        /// <summary>
        /// Builds the summary from the mode label, the first selected CVD's name and id, a line
        /// break and the report name. Example: if SetCvds supplied one CVD, the report name is
        /// first replaced by one built from Environment.UserName and that CVD's name, and that
        /// generated name is what gets appended.
        /// </summary>
        private void InitSummaryPage() {
            String summary = ManagementStrings.YouAreAboutToRunCvdIntegrity(GetSummary(wizard.GetRunCvdIntegrityOptionsControl().RestoreMode),
                                                                           GetSelectedCvdInfo().Name, GetSelectedCvdInfo().PvdId.Id.ToString());
            summary += Environment.NewLine;

            // When the CVDs came from SetCvds, this overwrites any earlier report name each time
            // the summary page is shown; in that case the selection page is disabled.
            if (!showCvdSelectionPage){
                wizard.ReportName = ManagementStrings.CvdIntegrityReport(Environment.UserName, GetSelectedCvdInfo().Name);
            }
            summary += ManagementStrings.ReportName(wizard.ReportName);

            wizard.Summary = summary;
        }

        /// <summary>
        /// Maps the mode to a fixed English label for the summary, and any other value gives an
        /// empty string. It is virtual, so a subclass can change the labels.
        /// </summary>
        protected virtual string GetSummary(CvdIntegrityMode selectedMode) {
            switch (selectedMode) {
                case CvdIntegrityMode.CheckOnly:
                    return "Check Only";
                case CvdIntegrityMode.FixForRestore:
                    return "Fix For Restore";
                case CvdIntegrityMode.FixForUpload:
                    return "Fix For Upload";
                default:
                    return "";
            }
        }

        #endregion

        /// <summary>
        /// Next is enabled only when at least one CVD is selected and the report name is not empty.
        /// For example, two CVDs with an empty name leave it disabled, and typing the first
        /// character enables it.
        /// </summary>
        private void DetermineCvdsSelectionPageNextButtonState() {
            var cvdSelectionPage = wizard.GetPage<ICVDSelectionPage>();
            cvdSelectionPage.NextButtonEnabled = selectedCvds.Count != 0 && !string.IsNullOrEmpty(wizard.ReportName);
        }

        private void ReportNameValueChanged() {
            DetermineCvdsSelectionPageNextButtonState();
        }

        #endregion

        #region IRunCvdIntegrityPresenter Implementation

        /// <summary>
        /// Accepts CVDs chosen elsewhere: it disables the selection page and keeps the caller's
        /// list reference as given. It must run before the summary page is shown, because
        /// InitSummaryPage reads the flag set here.
        /// </summary>
        public void SetCvds(IList<ManagementCvdInfo> cvds) {
            showCvdSelectionPage = false;
            wizard.SetPageEnabled<ICVDSelectionPage>(false);
            selectedCvds = cvds;
        }

       /// <summary>
       /// Reads the ids, mode and report name on the calling thread, then passes the API call, a
       /// completion action and HandleKnownException to ASyncInvoke. Only the first id is sent. For
       /// example, if three CVDs are selected, the request names selectedPvds[0] alone.
       /// </summary>
       protected override void CommitWizard() {
           IList<PvdId> selectedPvds = ToPvdIds(selectedCvds);
           CvdIntegrityMode cvdIntegrityMode = wizard.GetRunCvdIntegrityOptionsControl().RestoreMode;
           string reportName = wizard.ReportName;

            ASyncInvoke(() =>{
                api.GenerateCvdIntegrityReport(reportName, selectedPvds[0], cvdIntegrityMode);
            },
           () =>{
               // The go-to-report message follows only when the CVDs were supplied through
               // SetCvds.
               if (!showCvdSelectionPage){
                    ShowGoToReportViewMessage(ManagementStrings.RunCvdIntegrity());
               }
            }, HandleKnownException);
       }
        #endregion

        #region Private
        /// <summary>
        /// Returns the first selected CVD, or a new, empty ManagementCvdInfo when nothing is
        /// selected, so callers always get an object.
        /// </summary>
        private ManagementCvdInfo GetSelectedCvdInfo() {
            if (SelectedCvds.Count > 0) {
                return SelectedCvds[0];
            }
            return new ManagementCvdInfo();
        }

        /// <summary>
        /// Returns the field's own list rather than a copy, so changes made through it affect this
        /// presenter.
        /// </summary>
        protected IList<ManagementCvdInfo> GetSelectedPvds() {
            return selectedCvds;
        }

        /// <summary>
        /// Maps each CVD to its PvdId in input order, into a list sized to the input count up
        /// front.
        /// </summary>
        private static List<PvdId> ToPvdIds(ICollection<ManagementCvdInfo> managementCVDInfos){
            var pvdsIds = new List<PvdId>(managementCVDInfos.Count);
            pvdsIds.AddRange(managementCVDInfos.Select(cvdInfo => cvdInfo.PvdId));
            return pvdsIds;
        }
#endregion

        #region Properties

        /// <summary>
        /// Read-only property over the same list that GetSelectedPvds returns.
        /// </summary>
        public IList<ManagementCvdInfo> SelectedCvds {
            get { return selectedCvds; }
        }
        #endregion
    }
}
