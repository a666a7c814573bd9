using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.ClientLogic.Views
{
    /// <summary>
    /// This is a concrete view that implements the ReportsListView by extending it.
    /// There is currently no need for any additional functionality and therefore this class is empty.
    /// </summary>
    /// <remarks>Children classes of the LayerIntegrityReportsListView can override and extend it's different
    /// virtual methods to change the behaviour of the views listed here.</remarks>
    public class LayerIntegrityReportsListView : ReportsListView
    {
        /// <summary>
        /// Layer reports open as HTML and save as HTML; the base view hides their toolbar Generate
        /// action.
        /// </summary>
        public LayerIntegrityReportsListView()
            : base(ReportType.LayerIntegrityReport, ReportFormat.Html, false, true)
        {
        }
    }
}
