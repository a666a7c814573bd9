using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.ClientLogic.Views
{
    /// <summary>
    /// This is a concrete view that implements the ReportsListView by extending it.
    /// There is currently no need for any additional functionality and therefore this class is empty.
    /// </summary>
    /// <remarks>Children classes of the CvdIntegrityReportsListView can override and extend it's different
    /// virtual methods to change the behaviour of the views listed here.</remarks>
    public class CvdIntegrityReportsListView : ReportsListView
    {
        /// <summary>
        /// Integrity reports open as HTML and can be saved only as HTML.
        /// </summary>
        public CvdIntegrityReportsListView()
            : base(ReportType.CvdIntegrityReport, ReportFormat.Html, false, true)
        {
        }
    }
}
