using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Server.ReportExporter
{
    /// <summary>
    /// A CVD integrity report laid out for the Excel export: its parameters, then one row per
    /// message of the scan under the Label entry.
    /// </summary>
    [ExcelGroups(1, "Report Parameters", ReportData.HeaderStyle, "ReportType", "CreationDate", "ReportName", "CvdName", "Mode", "UserName", "Version")]
    [ExcelGroups(100, "Integrity Results", ReportData.HeaderStyle, ReportData.WebCvdIntegrityLabelProperty)]
    public class WebCvdIntegrityReport : CvdIntegrityReport
    {
        public WebCvdIntegrityReport(CvdIntegrityReport report)
        {
            ReportName = report.ReportName;
            UserName = report.UserName;
            CreationDate = report.CreationDate;
            Version = report.Version;
            FaultDetail = report.FaultDetail;
            Messages = report.Messages;
            Result = report.Result;
            CvdName = report.CvdName;
            CvdId = report.CvdId;
            Mode = report.Mode;
        }
    }
}
