/*
 * Creates report records, starts the tasks that fill them, and serves or deletes the stored report
 * files. Each public Generate method builds a params object and gets a reporter for it. The record
 * then goes to PersistAndEnqueueReportTask, which saves an InProgress Report row and passes the
 * new id to the task creator. Reading checks the report row first, then opens the
 * deflate-compressed file named after the id on the service files volume, falling back to an older
 * application-data folder. Deletion removes the files one at a time and then deletes only the rows
 * whose files were removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.ServiceModel;
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Logging;
using Ralsalia.Server.Common.Reports;
using Ralsalia.Server.Common.Stores;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    public class ReportsStore : IReportsStore
    {
        /// <summary>
        /// The report id is appended straight after the trailing backslash, so a report's file name
        /// is just its id's string form; reading and deleting both build the path this way.
        /// </summary>
        private const string ReportsRelativePath = "ServiceFiles\\Reports\\";
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ReportsStore));
        /// <summary>
        /// One shared zero-length array is returned when the report row or its converter is
        /// missing, so callers get an empty result rather than null.
        /// </summary>
        private static readonly byte[] emptyContent = new byte[0];
        private readonly IReporterProvider reporterProvider;
        private readonly IReportConverterProvider reportConverterProvider;
        private readonly IManagementStorageOperations managementStorageOperations;
        private readonly ICommonStorageOperations commonStorageOperations;
        private readonly IServerCommonEnvironment environment;
        private readonly ITaskCreator taskCreator;
        private readonly IStorage storage;
        private readonly IEventLogger eventLogger;
        /// <summary>
        /// Only the read paths fall back to this folder; DeleteReports never deletes files here.
        /// </summary>
        private readonly String oldReportsLocation = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/Ralsalia/Management Server";

        /// <summary>
        /// The environment is kept because the volume mounter, service files volume and global file
        /// system are read from it on each file access, not cached here.
        /// </summary>
        public ReportsStore(IReporterProvider provider, IReportConverterProvider converterProvider, IServerCommonEnvironment environment, ITaskCreator taskCreator)
        {
            this.reporterProvider = provider;
            this.reportConverterProvider = converterProvider;
            this.managementStorageOperations = environment.ManagementStorageOperations;
            this.commonStorageOperations = environment.CommonStorageOperations;
            this.environment = environment;
            this.taskCreator = taskCreator;
            this.storage = environment.Storage;
            this.eventLogger = environment.EventLogger;
        }

        public Ralsalia.Common.SerializedObjects.ReportId GenerateSystemReportFromTemplate(string reportName,
                                                                                         string user, Guid templateGuid)
        {
            // This human-readable local time string is separate from the UTC Created stamp that
            // GenerateReport stores on the row.
            string creationTime = GetTime();
            var reportParams = new RunSystemReportFromTemplateParams(reportName, user, creationTime, templateGuid);
            var reporter = reporterProvider.CreateReporter(reportParams);
            // The report type is fixed by the method here and passed in, not read from
            // reportParams as GenerateLayerIntegrityReport does.
            return GenerateReport(reporter, ReportType.SystemTemplateReport, DateTime.UtcNow, reportParams);
        }

        public ReportId GenerateServerStorageReport(string name, string user, IList<int> volumeIds)
        {
            string creationTime = GetTime();
            var reportParams = new RunServerStorageParams(name, user, creationTime, volumeIds);
            var reporter = reporterProvider.CreateReporter(reportParams);
            return GenerateReport(reporter, ReportType.StorageReport, DateTime.UtcNow, reportParams);
        }

        public ReportId GenerateModuleReport(string name, string user, ImageIdentifier biIdentifier,
                                             IList<ImageIdentifier> addedLayerIdentifier,
                                             IList<ImageIdentifier> removedLayerIdentifier, IList<PvdId> cvdIds)
        {
            string creationTime = GetTime();
            var reportParams = new RunModuleListDryRunParams(name, user, creationTime, biIdentifier, addedLayerIdentifier,
                                                             removedLayerIdentifier, cvdIds);
            var reporter = reporterProvider.CreateReporter(reportParams);
            return GenerateReport(reporter, ReportType.BIUpdateDryRunModuleLevel, DateTime.UtcNow, reportParams);
        }

        private static string GetTime()
        {
            // The standard time zone name is used even while daylight saving time is in effect, so
            // the label in parentheses does not change with the season.
            return string.Format("{0} ({1})", DateTime.Now, TimeZone.CurrentTimeZone.StandardName);
        }

        public ReportId GenerateProgramFileCvdDiff(string name, string user, ImageIdentifier biId,
                                                   IList<ImageIdentifier> addedLayerIdentifier,
                                                   IList<ImageIdentifier> removedLayerIdentifier, IList<PvdId> cvdIds)
        {
            string creationTime = GetTime();
            var reportParams = new RunProgramListDryRunReportParams(name, user, creationTime, biId, addedLayerIdentifier,
                                                                    removedLayerIdentifier, cvdIds);
            var reporter = reporterProvider.CreateReporter(reportParams);
            return GenerateReport(reporter, ReportType.BIUpdateDryRunProgramLevel, DateTime.UtcNow, reportParams);
        }

        public ReportId GenerateDeviceHardwareReport(string name, string user, IList<ContainerId> containerIds)
        {
            string creationTime = GetTime();
            var reportParams = new RunDeviceHardwareReportParams(name, user, creationTime, containerIds);
            var reporter = reporterProvider.CreateReporter(reportParams);
            return GenerateReport(reporter, ReportType.DeviceHardwareReport, DateTime.UtcNow, reportParams);
        }

        public ReportId GenerateCvdIntegrityReport(string reportName, PvdId cvdId, CvdIntegrityMode integrityMode, string userName, bool topLayerOnly)
        {
            string creationTime = GetTime();
            var reportParams = new RunCvdIntegrityReportParams(reportName, userName, creationTime, cvdId, integrityMode, topLayerOnly);
            var reporter = reporterProvider.CreateReporter(reportParams);
            return GenerateReport(reporter, ReportType.CvdIntegrityReport, DateTime.UtcNow, reportParams);
        }

        public ReportId GenerateLayerIntegrityReport(string reportName, ImageIdentifier layerId, int volumeId, string userName, int protocolVersion)
        {
            // Unlike the other params types, this constructor takes the layer and volume before
            // the name, user and time.
            var reportParams = new RunLayerIntegrityReportParams(layerId, volumeId, reportName, userName, GetTime());
            var reporter = reporterProvider.CreateReporter(reportParams);
            string reportParamDetails = reporter.GetReportParamDetails();

            // A Report is built here instead of through GenerateReport because this row also
            // carries the layer, the volume and the protocol version, stored as a string in
            // Cookies.
            var report = new Report
            {
                Created = DateTime.UtcNow,
                Name = reportParams.Name,
                Status = ReportStatus.InProgress,
                Type = reportParams.ReportType,
                User = reportParams.User,
                Details = reportParamDetails,
                LayerId = layerId.ToString(),
                VolumeId = volumeId,
                Cookies = protocolVersion.ToString()
            };

            return PersistAndEnqueueReportTask(report, reportParams);
        }

        public byte[] GetReportContent(ReportId reportId, ReportFormat reportFormat)
        {
            // A missing row yields the empty array rather than a fault.
            Report reportEntity = storage.RunQuery(s => commonStorageOperations.GetReport(s, reportId));
            if (reportEntity == null)
            {
                return emptyContent;
            }

            // A report type with no registered converter also yields the empty array.
            IReportConverter converter = reportConverterProvider.GetConverter(reportEntity.Type);
            if (converter == null)
            {
                return emptyContent;
            }

            // From here, a report file missing from both locations raises NONEXIST_REPORT_FILE, so
            // callers can get content, an empty array, or a fault.
            return TryGetReportContent(reportId, reportFormat, converter);
        }

        public ReportData GetReportData(ReportId reportId)
        {
            var reportEntity = storage.RunQuery(s => commonStorageOperations.GetReport(s, reportId));
            if (reportEntity == null)
            {
                return null;
            }

            // Only CVD integrity reports can be returned as structured data; any other type faults
            // with ReportWrongFormat, while an unknown id returns null.
            if (reportEntity.Type != ReportType.CvdIntegrityReport)
            {
                throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(ServerEventMajorCode.VIEW_REPORT_FAILED, ServerEventMinorCode.ReportWrongFormat));
            }

            // These are the raw decompressed bytes, or null when the file is in neither location.
            var reportContent = TryGetReportSerializedData(reportId);
            if (reportContent == null)
            {
                return null;
            }

            // The bytes are read as the XML form of a CvdIntegrityReport.
            return XmlUtils.XmlDeserializeFromString<CvdIntegrityReport>(reportContent);
        }

        private byte[] TryGetReportContent(ReportId reportId, ReportFormat reportFormat, IReportConverter converter)
        {
            using (var readStreamFile = TryToGetReportSourceFile(reportId))
            {
                if (readStreamFile == null)
                {
                    // A null stream means the report is not on the service files volume. The older
                    // application-data folder is tried next, and that path throws
                    // NONEXIST_REPORT_FILE when the file is missing there too.
                    return TryGetOldReportContent(reportId, reportFormat, converter);
                }

                // Stored report files are deflate-compressed, so they are decompressed on the fly
                // and handed to the converter as a plain stream.
                using (Stream readDeflateStream = new DeflateStream(new StreamWrapper(readStreamFile), CompressionMode.Decompress))
                {
                    using (var writeStreamMemory = new MemoryStream())
                    {
                        // The converted output is compressed again, and this inner using must
                        // close before ToArray so the compressor flushes its final block; reading
                        // earlier would return truncated data.
                        using (Stream writeDeflateStream = new DeflateStream(writeStreamMemory, CompressionMode.Compress))
                        {
                            converter.Convert(readDeflateStream, writeDeflateStream, reportFormat);
                        }
                        // MemoryStream.ToArray still works after the deflate stream has closed the
                        // memory stream.
                        return writeStreamMemory.ToArray();
                    }
                }
            }
        }

        private byte[] TryGetReportSerializedData(ReportId reportId)
        {
            const int bufferSize = 0x10000; // 64KB
            byte[] buffer = new byte[bufferSize];

            // The buffer stream lives outside the file's using block so its contents can be
            // returned after the file is closed.
            var reportDataWriteStream = new MemoryStream();
            // The service files volume is tried first, and the old folder only when that gives
            // null.
            using (var readStreamFile = TryToGetReportSourceFile(reportId) ?? TryToGetReportSourceFileFromOldLocation(reportId))
            {
                if (readStreamFile == null)
                {
                    return null;
                }

                using (Stream readDeflateStream = new DeflateStream(new StreamWrapper(readStreamFile), CompressionMode.Decompress))
                {
                    int bytesRead;
                    // Read returns 0 only at the end of the decompressed data. With at most 65536
                    // bytes per read, a 150,000-byte report takes at least three passes.
                    while ((bytesRead = readDeflateStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        reportDataWriteStream.Write(buffer, 0, bytesRead);
                    }
                }
            }
            return reportDataWriteStream.ToArray();
        }

        /// <summary>
        /// Mirrors TryGetReportContent for the old folder, but a missing file here is final and
        /// raises a fault.
        /// </summary>
        private byte[] TryGetOldReportContent(ReportId reportId, ReportFormat reportFormat, IReportConverter converter)
        {
            using (var readStreamFile = TryToGetReportSourceFileFromOldLocation(reportId))
            {
                if (readStreamFile == null)
                {
                    throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(ServerEventMajorCode.VIEW_REPORT_FAILED, ServerEventMinorCode.NONEXIST_REPORT_FILE));
                }

                using (Stream readDeflateStream = new DeflateStream(new StreamWrapper(readStreamFile), CompressionMode.Decompress))
                {
                    using (var writeStreamMemory = new MemoryStream())
                    {
                        using (Stream writeDeflateStream = new DeflateStream(writeStreamMemory, CompressionMode.Compress))
                        {
                            converter.Convert(readDeflateStream, writeDeflateStream, reportFormat);
                        }
                        return writeStreamMemory.ToArray();
                    }
                }
            }
        }

        private IFileStream TryToGetReportSourceFile(ReportId reportId)
        {
            string relativePath = string.Concat(ReportsRelativePath, reportId);
            // The dedup file system is mounted again on every lookup.
            IFileSystem volumedFs = environment.VolumeMounter.MountDedupFileSystem(environment.ServiceFilesVolume);
            // The file is opened read-only in Open mode, so it must already exist.
            return volumedFs.OpenFile(new FileProperties{ path = relativePath, type = FileType.DiskOnlyData }, FileMode.Open, FileAccess.Read);
        }

        private IFileStream TryToGetReportSourceFileFromOldLocation(ReportId reportId)
        {
            // The old path is the application-data folder joined with the id's string form.
            string path = Path.Combine(oldReportsLocation, reportId.ToString());
            return environment.GlobalFileSystem.OpenFile(new FileProperties { path = path, type = FileType.DiskOnlyData }, FileMode.Open, FileAccess.Read);
        }

        public void DeleteReports(IList<ReportId> reportsId)
        {
            IList<ReportId> deletedReports = new List<ReportId>();
            IFileSystem volumedFs;
            foreach (var reportId in reportsId)
            {
                try
                {
                    // Mounting inside the try means a mount failure counts against just this
                    // report, and the loop moves on.
                    volumedFs = environment.VolumeMounter.MountDedupFileSystem(environment.ServiceFilesVolume);
                    volumedFs.DeleteFile(new FileProperties { path = ReportsRelativePath + reportId, type = FileType.DiskOnlyData });
                    // An id is recorded only after DeleteFile returns without throwing, so only
                    // those rows are removed below.
                    deletedReports.Add(reportId);
                }
                catch (Exception ex)
                {
                    // The failure is logged and reported as a critical event, then the remaining
                    // ids are still processed.
                    logger.Info(string.Format("failed to delete report {0}", reportId), ex);
                    eventLogger.ReportAndLogEvent(EventSeverity.Critical, ServerEventMajorCode.DELETE_REPORT_FAILED,
                                                  ServerEventMinorCode.DELETE_REPORT_FAIL, ex, reportId.ToString());
                }
            }
            // Rows are removed in one update after all the files, and only for the ids whose files
            // were deleted; this runs even when that list is empty.
            storage.RunUpdate(s => managementStorageOperations.DeleteReports(s, deletedReports));
            // For example, with five ids of which two fail, three rows are removed and the fault
            // lists the two failed ids, sorted by Id and joined by commas.
            if (deletedReports.Count != reportsId.Count)
            {
                throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(ServerEventMajorCode.DELETE_REPORT_FAILED,
                                                  ServerEventMinorCode.DELETE_REPORT_FAIL, string.Join(",", reportsId.Except(deletedReports)
                                                                                               .OrderBy(repId => repId.Id)
                                                                                               .Select(x => x.ToString()).ToArray())));
            }
        }

        /// <summary>
        /// Every caller passes DateTime.UtcNow as creation, so Created is stored in UTC.
        /// </summary>
        private ReportId GenerateReport(IReporter reporter, ReportType reportType, DateTime creation, IRunReportParams reportParams)
        {
            string reportParamDetails = reporter.GetReportParamDetails();

            var report = new Report
                             {
                                 Created = creation,
                                 Name = reportParams.Name,
                                 Status = ReportStatus.InProgress,
                                 Type = reportType,
                                 User = reportParams.User,
                                 Details = reportParamDetails
                             };

            return PersistAndEnqueueReportTask(report, reportParams);
        }

        private ReportId PersistAndEnqueueReportTask(Report report, IRunReportParams reportParams)
        {
            // The row is saved first so the database assigns the id.
            ReportId reportId = storage.RunUpdate(s => managementStorageOperations.AddReport(s, report));
            // The id is written back onto the entity so the in-memory report matches the saved
            // row.
            report.ReportId = reportId;

            // The task is queued only after the row exists, so if the save throws, no task runs
            // for an unsaved report.
            taskCreator.RunReport(reportId, report.Type, reportParams);

            return reportId;
        }
    }
}
