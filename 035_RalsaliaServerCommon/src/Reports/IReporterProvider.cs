using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Reports;

namespace Ralsalia.Server.Common.Reports
{
    /// <summary>
    /// IRunReportParams 
    /// </summary>
    public interface IRunReportParams
    {
        string Name { get; }
        string User { get; }
        /// <summary>
        /// CreationDate is a string, not a DateTime, so its format depends on whoever sets it.
        /// </summary>
        string CreationDate { get; }
        ReportType ReportType { get; }
    }

    /// <summary>
    /// IReporterProvider is responsible for genertaing appropriate IReporter for running server reports.
    /// </summary>
    public interface IReporterProvider
    {
        /// <summary>
        /// Builds a reporter from the run parameters, which include ReportType.
        /// </summary>
        IReporter CreateReporter(IRunReportParams runReportParams);
    }
}
