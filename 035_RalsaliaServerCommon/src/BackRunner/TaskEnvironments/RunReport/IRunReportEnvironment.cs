/*
 * Collects what a report run needs: parameters, a report id and type string, a volume mounter, a
 * reporter provider and a queue status, all read-only.
 */
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Reports;

namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments.RunReport
{
    public interface IRunReportEnvironment : IStepServerCommonEnvironment
    {
        IRunReportParams RunReportParams { get; }
        ReportId ReportId { get; }
        IVolumeMounter VolumeMounter { get; }
        IReporterProvider ReporterProvider { get; }
        string ReportTypeString { get; }
        IQueueStatus QueueStatus { get; }
    }
}
