namespace Ralsalia.Server.Common.Stores
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Text;
    using Ralsalia.Common;
    using Ralsalia.Common.FileSystem;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Server.Common.Environments;

    /// <summary>
    /// The content of the reports a schedule produces, kept as the reports store keeps every
    /// report's: deflate-compressed XML in the report's file among the service files
    /// ("ServiceFiles\Reports\&lt;report id&gt;"). A report's type tells which ReportData it reads
    /// back as.
    /// </summary>
    public class ScheduleReportStore : IScheduleReportStore
    {
        private const string ReportsRelativePath = "ServiceFiles\\Reports";

        private static readonly IDictionary<ReportType, Type> reportDataTypes =
            typeof(ReportData).GetCustomAttributes(typeof(KnownTypeAttribute), false).Cast<KnownTypeAttribute>()
                              .Select(a => a.Type).Where(t => !t.IsAbstract)
                              .ToDictionary(t => ((ReportData)Activator.CreateInstance(t)).GetReportType());

        private readonly IServerCommonEnvironment environment;

        public ScheduleReportStore(IServerCommonEnvironment environment)
        {
            this.environment = environment;
        }

        private IFileSystem ServiceFiles()
        {
            return environment.VolumeMounter.MountDedupFileSystem(environment.ServiceFilesVolume);
        }

        private static FileProperties ReportFile(long reportId)
        {
            return new FileProperties { path = ReportsRelativePath + "\\" + reportId, type = FileType.DiskOnlyData };
        }

        public void SaveScheduleReport<TReport>(long reportId, TReport report)
        {
            IFileSystem fileSystem = ServiceFiles();
            fileSystem.CreateDirectory(new FileProperties { path = ReportsRelativePath, type = FileType.DiskOnlyData });
            byte[] content = Encoding.UTF8.GetBytes(XmlUtils.XmlSerializeObjectToString(report, typeof(TReport)));
            using (IFileStream file = fileSystem.OpenFile(ReportFile(reportId), FileMode.Create, FileAccess.Write))
            using (Stream compressed = new DeflateStream(new StreamWrapper(file), CompressionMode.Compress))
            {
                compressed.Write(content, 0, content.Length);
            }
        }

        /// <summary>
        /// Null when the report has no content; a type that has no report data throws.
        /// </summary>
        public ReportData FetchScheduleReport(long reportId, ReportType type)
        {
            Type dataType;
            if (!reportDataTypes.TryGetValue(type, out dataType))
            {
                throw new ArgumentException("Reports of type " + type + " hold no report data", "type");
            }
            IFileSystem fileSystem = ServiceFiles();
            if (!fileSystem.Exists(ReportFile(reportId)))
            {
                return null;
            }
            using (IFileStream file = fileSystem.OpenFile(ReportFile(reportId), FileMode.Open, FileAccess.Read))
            using (Stream decompressed = new DeflateStream(new StreamWrapper(file), CompressionMode.Decompress))
            using (var reader = new StreamReader(decompressed, Encoding.UTF8))
            {
                return (ReportData)XmlUtils.XmlDeserializeObject(reader, dataType);
            }
        }

        public void DeleteScheduleReport(long reportId)
        {
            IFileSystem fileSystem = ServiceFiles();
            if (fileSystem.Exists(ReportFile(reportId)))
            {
                fileSystem.DeleteFile(ReportFile(reportId));
            }
        }
    }
}
