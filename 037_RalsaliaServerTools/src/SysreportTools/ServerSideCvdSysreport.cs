/*
 * Gathers diagnostic material for one CVD into an output directory. The constructor asks the admin
 * API for the CVD's record and its volume path, mounts that volume, and opens a text log in the
 * output directory. Go then runs the collectors in a fixed order and disposes the log whether they
 * finish or throw. Manifests, reports and CVD objects are written through the output file system
 * that Main mounts, using relative folder names. Directory and file copies from inside the CVD go
 * through CvdExtract to paths under outPath. Most collectors catch and log their own exceptions so
 * the later ones still run, but a failure while collecting reports is not caught and leaves Go.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Filter;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Common.FileSystem.Flattening;
using Ralsalia.Server.Tools.Common;
using Ralsalia.Server.Tools.Sis;

namespace Ralsalia.Server.Tools.SysreportTools
{
    [DevTool("Diagnostic", "Collect server side CVD sysreport")]
    public class ServerSideCvdSysreport
    {
        /// <summary>
        /// Used to put timestamps into report and manifest file names, so that names differ by
        /// creation time.
        /// </summary>
        private const string DateFormat = "y.MMM.d_HHmm";
        /// <summary>
        /// Subfolders of the output file system for manifests, reports and serialized CVD objects.
        /// </summary>
        private const string Manifests = "Manifests";
        private const string Reports = "Reports";
        private const string CvdObjects = "CvdObjects";

        private readonly IDedupFileSystem dedupFs;
        private readonly PvdId cvdId;
        private readonly IFileSystem outputFs;
        private readonly IAdminApi adminApi;
        /// <summary>
        /// Set by GetCvdVolume during construction and read again by CollectCvdObjects.
        /// </summary>
        private ManagementCvdInfo cvdInfo;

        private readonly string volumePath;

        private readonly StreamWriter logger;

        private readonly string outPath;

        /// <summary>
        /// Requires exactly three arguments: the CVD id, the server address and the output
        /// directory. The directory is created before it is mounted as the output file system.
        /// </summary>
        public static void Main(string[] args)
        {
            if (args.Length != 3)
            {
                PrintUsage();
                return;
            }

            var cvdId = PvdId.Parse(args[0]);
            var server = Utils.ConnectToServer(args[1], Console.Out);
            var fs = new NativeFileSystem(ToolsEntryPoint.ThreadPool);
            var outputDir = args[2];

            Directory.CreateDirectory(outputDir);

            var outputFs = VolumeMountingUtils.MountVolumeRaw(fs, outputDir);

            new ServerSideCvdSysreport(cvdId, outputFs, server, outputDir).Go();
        }

        private static void PrintUsage()
        {
            Console.Out.WriteLine("Usage: {0} [CvdId] [ServerAddress] [OutputDirPath]", typeof(ServerSideCvdSysreport).Name);
        }

        /// <summary>
        /// GetCvdVolume must run before the volume is mounted, because it supplies volumePath and
        /// sets cvdInfo. The log file is created in the output directory before Go runs.
        /// </summary>
        public ServerSideCvdSysreport(PvdId cvdId, IFileSystem outputFs, IAdminApi adminApi, string outPath)
        {
            this.cvdId = cvdId;
            this.outputFs = outputFs;
            this.adminApi = adminApi;
            volumePath = GetCvdVolume();
            this.outPath = outPath;
            dedupFs = VolumeMountingUtils.MountVolume(new NativeFileSystem(ToolsEntryPoint.ThreadPool), volumePath);
            logger = new StreamWriter(outPath.ConcatPath("ServerSideCvdSysreport.txt"));
        }

        /// <summary>
        /// Writes the exception and its stack trace to both the log file and the console.
        /// </summary>
        private void Log(Exception e) {
            logger.WriteLine(e);
            logger.WriteLine(e.StackTrace);
            Console.WriteLine(e);
            Console.WriteLine(e.StackTrace);
        }
        
        /// <summary>
        /// The text goes through string.Format, so literal braces in it must be doubled.
        /// </summary>
        private void Log(string str, params object[] parts) {
            var omg = string.Format(str, parts);
            logger.WriteLine(omg);
            Console.WriteLine(omg);
        }

        /// <summary>
        /// Single throws unless the server returns exactly one CVD record and exactly one volume
        /// for it.
        /// </summary>
        private string GetCvdVolume()
        {
            cvdInfo = adminApi.GetPvds(new List<PvdId> { cvdId }).Single();
            return adminApi.GetVolumes(new List<int> { cvdInfo.VolumeId }).Single().Path;
        }

        /// <summary>
        /// The log writer is disposed in finally, so it is closed even when a collector throws.
        /// </summary>
        public void Go()
        {
            try
            {
                CollectManifests();
                CollectReports();
                CollectCvdObjects();
                CollectWVI();
                CollectServiceDir();
                CollectWindowsEvents();
                CollectRegistryHives();
                CollectSystemLogs();
                CollectUSMTLogs();
            }
            finally
            {
                logger.Dispose();
            }
        }

        private void CollectUSMTLogs()
        {
            // Every USMT item goes into the same "USMT" destination. Source paths start with "C\"
            // rather than "C:\", and this form is what CvdExtract receives.
            CollectDirOrFile(@"C\Windows\WDL\USMT\", "USMT");
            CollectDirOrFile(@"C\Windows\temp\scanstate.log", "USMT");
            CollectDirOrFile(@"C\Windows\temp\loadstate.log", "USMT");
            CollectDirOrFile(@"C\Windows\temp\scan_progress.log", "USMT");
            CollectDirOrFile(@"C\Windows\temp\load_progress.log", "USMT");
            CollectDirOrFile(@"C\Windows\temp\usmt_script_progress.log", "USMT");
        }

        private void CollectSystemLogs()
        {
            CollectDirOrFile(@"C\Windows\WindowsUpdate.log", @"SystemLogs\WindowsUpdate.log");
            CollectDirOrFile(@"C\Windows\System32\catroot2\dberr.txt", @"SystemLogs\catroot2_dberr.txt");
            CollectDirOrFile(@"C\Windows\WindowsUpdate.log", @"SystemLogs\WindowsUpdate.log");
            CollectDirOrFile(@"C\Windows\dpinst.log", @"SystemLogs\dpinst.log");
            CollectDirOrFile(@"C\Windows\setupapi.log", @"SystemLogs\setupapi.log");
            CollectDirOrFile(@"C\Windows\setupact.log", @"SystemLogs\setupact.log");
            CollectDirOrFile(@"C\Windows\setuperr.log", @"SystemLogs\setuperr.log");
            CollectDirOrFile(@"C\Windows\inf\setupapi.app.log", @"SystemLogs\setupapi.app.log");
            CollectDirOrFile(@"C\Windows\inf\setupapi.dev.log", @"SystemLogs\setupapi.dev.log");
            CollectDirOrFile(@"C\Windows\inf\setupapi.offline.log", @"SystemLogs\setupapi.offline.log");
            CollectDirOrFile(@"C\Windows\debug\netsetup.log", @"SystemLogs\netsetup.log");
        }

        /// <summary>
        /// Logs the item, then extracts it from the CVD on the volume to outPath joined with the
        /// destination. Any failure, such as a missing source, is logged, and collection continues.
        /// </summary>
        private void CollectDirOrFile(string source, string relativeDest)
        {
            Log("Collecting: '{0}' to: '{1}'", source, relativeDest);
            try
            {
                CvdExtract.ExtractFromCvd(volumePath, cvdId.Id, source, outPath.ConcatPath(relativeDest));
            }
            catch (Exception e)
            {
                Log(e); 
            }
        }
        
        private void CollectWindowsEvents () 
        {
            CollectDirOrFile(@"C\Windows\system32\Winevt\Logs", @"WindowsLogs");
        }
        
        private void CollectServiceDir()
        {
            CollectDirOrFile(@"C\Program Files\Ralsalia\Mirage Service", @"Mirage Service");
            CollectDirOrFile(@"C\Windows.Old\Program Files\Ralsalia\Mirage Service", @"Windows.Old Mirage Service");
        }

        private void CollectWVI()
        {
            CollectDirOrFile(@"C\Ralsalia Volume Information", @"Ralsalia Volume Information");
        }

        private void CollectRegistryHives()
        {
            CollectDirOrFile(@"C\Windows\System32\config", @"Registry Hives");
        }

        /// <summary>
        /// Uses the container id from cvdInfo to fetch two more objects, then writes all three as
        /// XML under CvdObjects. Any failure is logged.
        /// </summary>
        private void CollectCvdObjects()
        {
            try
            {
                Log("Writing CVD objects");
                var containerInfo = adminApi.GetContainerInfo(cvdInfo.ContainerId);
                var containerCharacteristics = adminApi.GetContainerCharacteristics(cvdInfo.ContainerId);

                XmlUtils.XmlSerializeObject(cvdInfo, outputFs, CvdObjects.ConcatPath("ManagementCvdInfo.xml"));
                XmlUtils.XmlSerializeObject(containerInfo, outputFs, CvdObjects.ConcatPath("containerInfo.xml"));
                XmlUtils.XmlSerializeObject(containerCharacteristics, outputFs, CvdObjects.ConcatPath("containerCharacteristics.xml"));
            }
            catch (Exception e)
            {
                Log(e);
            }
        }

        /// <summary>
        /// Reports are fetched in full first, then written one by one. An exception from any report
        /// ends this method and Go.
        /// </summary>
        private void CollectReports()
        {
            var reports = GetReports();
            foreach (var report in reports)
            {
                CollectReport(report);
            }
        }

        /// <summary>
        /// The content arrives as deflate-compressed HTML and is decompressed to a string. The
        /// string's chars are copied as raw memory, two bytes each, in the machine's UTF-16 byte
        /// order and with no byte order mark. For example, a 10-char report becomes 20 bytes.
        /// CreateNew throws if the name already exists, as with two reports that share a name, user
        /// and creation minute.
        /// </summary>
        private void CollectReport(ReportInfo reportInfo)
        {
            
            Log("Writing report: {0}", reportInfo);
            var array = adminApi.GetReportContent(reportInfo.ReportId, ReportFormat.Html);
            var memoryStream = new MemoryStream(array);
            using (var deflateStream = new DeflateStream(memoryStream, CompressionMode.Decompress))
            {
                using (var reader = new StreamReader(deflateStream))
                {
                    var str = reader.ReadToEnd();
                    var data = new byte[str.Length * 2];
                    Buffer.BlockCopy(str.ToCharArray(), 0, data, 0, data.Length);

                    var reportName = string.Format("{0}-{1}-{2}.html", reportInfo.Name, reportInfo.User, reportInfo.Created.ToString(DateFormat));
                    using (var outStream = outputFs.OpenFile(new FileProperties { path = Reports.ConcatPath(reportName) }, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        outStream.Write(data);
                    }
                }
            }
        }

        /// <summary>
        /// Calls NextReports at least once and keeps adding pages while NextPageAvailable is true.
        /// The same PageProperties instance is passed on every call.
        /// </summary>
        private IEnumerable<ReportInfo> GetReports()
        {
            var pageProperties = CreateReportPageProperties();
            QueryPage<ReportInfo> singlePageResult;
            
            var reports = new List<ReportInfo>();
            do
            {
                singlePageResult = adminApi.NextReports(pageProperties);
                reports.AddRange(singlePageResult.Elements);
            } while (singlePageResult.NextPageAvailable);

            return reports;
        }

        /// <summary>
        /// Selects reports whose name contains the CVD id in parentheses, sorted by user in
        /// ascending order.
        /// </summary>
        private PageProperties CreateReportPageProperties()
        {
            return new PageProperties
            {
                Filter = new FilterAndExpression(new FilterDescription(ElementProperties.REPORT_NAME,
                                                                       QueryFilterOperator.Contains, string.Format("({0})", cvdId))),
                SortDescription = new SortDescription(ElementProperties.REPORT_USER, ElementsOrder.ASCENDING)
            };
        }

        /// <summary>
        /// The outer catch covers failure to open the CVD's file system or to list its archives.
        /// The inner catch is per archive, so one bad archive does not skip the rest.
        /// </summary>
        private void CollectManifests()
        {
            try
            {
                var cvdFs = CvdAccessor.CreateMachineFileSystem(new NonClusteredServerCommonEnvironment(), cvdId, dedupFs, dedupIndex: null);
                var archives = cvdFs.GetArchivedVersions();
                foreach (var archive in archives)
                {
                    try
                    {
                        CollectManifest(cvdFs, archive);
                    }
                    catch (Exception e)
                    {
                        Log(e);
                    }
                }
            }
            catch (Exception e)
            {
                Log(e);
            }
        }

        /// <summary>
        /// Names the output by archive version and archive time. It reads the "manifest" entry
        /// through the archive's opener and writes it under Manifests.
        /// </summary>
        private void CollectManifest(IFlatteningFileSystem cvdFs, ArchiveInfo archiveInfo)
        {
            var manifestName = string.Format("Manifest_{0}_{1}.bin", archiveInfo.Version, archiveInfo.ArchiveTime.ToString(DateFormat));
            Log("Writing manifest: {0}", manifestName);
            var opener = cvdFs.GetArchiveOpener(archiveInfo);
            var manifest = ManifestUtils.ReadManifest(opener, "manifest");
            manifest.WriteManifest(outputFs, Manifests.ConcatPath(manifestName));
        }
    }
}
