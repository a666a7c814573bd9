using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.ClientLogic.Views
{
    /// <summary>
    /// This is a concrete view that implements the ReportsListView by extending it.
    /// There is currently no need for any additional functionality and therefore this class is empty.
    /// </summary>
    /// <remarks>Children classes of the BIUpdateDryRunProgramLevelReportsListView can override and extend it's different
    /// virtual methods to change the behaviour of the views listed here.</remarks>
    public class BIUpdateDryRunProgramLevelReportsListView : ReportsListView
    {
        /// <summary>
        /// Program-level dry-run reports open as HTML and can be saved only as HTML.
        /// </summary>
        public BIUpdateDryRunProgramLevelReportsListView()
            : base(ReportType.BIUpdateDryRunProgramLevel, ReportFormat.Html, false, true)
        {
        }
    }
}
