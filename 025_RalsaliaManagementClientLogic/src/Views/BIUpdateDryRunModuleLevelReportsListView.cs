using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.ClientLogic.Views
{
    /// <summary>
    /// This is a concrete view that implements the ReportsListView by extending it.
    /// There is currently no need for any additional functionality and therefore this class is empty.
    /// </summary>
    /// <remarks>Children classes of the BIUpdateDryRunModuleLevelReportsListView can override and extend it's different
    /// virtual methods to change the behaviour of the views listed here.</remarks>
    public class BIUpdateDryRunModuleLevelReportsListView : ReportsListView
    {
        /// <summary>
        /// Module-level dry-run reports open as HTML and offer both HTML and detailed CSV saving.
        /// </summary>
        public BIUpdateDryRunModuleLevelReportsListView() : base(ReportType.BIUpdateDryRunModuleLevel,
            ReportFormat.Html, true, true)
        {
        }
    }
}
