using System.IO;
using System.IO.Compression;
using Ralsalia.Common.FileSystem;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments.RunReport;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3.RunReport
{
    /// <summary>
    /// Writes the report, deflate-compressed, to its file among the service files
    /// ("ServiceFiles\Reports\&lt;report id&gt;"), where the reports store reads it.
    /// </summary>
    public class RunReportStep : EnvironmentTaskStepBase<IRunReportEnvironment>
    {
        private const string ReportsRelativePath = "ServiceFiles\\Reports";

        public RunReportStep(IRunReportEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            var reporter = Environment.ReporterProvider.CreateReporter(Environment.RunReportParams);
            IFileSystem fileSystem = Environment.VolumeMounter.MountDedupFileSystem(ServerCommonEnvironment.ServiceFilesVolume);
            fileSystem.CreateDirectory(new FileProperties { path = ReportsRelativePath, type = FileType.DiskOnlyData });
            var properties = new FileProperties { path = ReportsRelativePath + "\\" + Environment.ReportId, type = FileType.DiskOnlyData };
            using (IFileStream file = fileSystem.OpenFile(properties, FileMode.Create, FileAccess.Write))
            using (Stream compressed = new DeflateStream(new StreamWrapper(file), CompressionMode.Compress))
            {
                reporter.CreateReport(compressed, Environment.QueueStatus);
            }
            return Success();
        }
    }
}
