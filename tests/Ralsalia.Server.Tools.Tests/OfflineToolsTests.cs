using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Tools.Installation;
using Ralsalia.Server.Tools.Reports;
using Ralsalia.Server.Tools.Reports.ManifestVisitors;
using Ralsalia.Server.Tools.Reports.Sis;
using Xunit;

namespace Ralsalia.Server.Tools.Tests
{
    /// <summary>
    /// The offline tools of the files 037 built last: manifest conversion, the CVD report's pass
    /// over manifests, the workload analysis and the upgrade steps' registry.
    /// </summary>
    public class OfflineToolsTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "OfflineToolsTests-" + Guid.NewGuid().ToString("N"));
        private readonly SignatureCalc calc = new SignatureCalc();

        public OfflineToolsTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private static string Run(params string[] args)
        {
            var previous = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Assert.Equal(0, ToolsEntryPoint.Main(args));
            }
            finally
            {
                Console.SetOut(previous);
            }
            return output.ToString();
        }

        private FileEntry AddFile(DirectoryEntry directory, string name, string content, long size)
        {
            FileEntry file = directory.AddFileEntry(name);
            file.DataSignature = calc.CalculateSignature(content);
            file.Size = size;
            return file;
        }

        [Fact]
        public void ConvertManifestWritesTheBinaryManifestAsXmlBesideIt()
        {
            var manifest = new Manifest();
            DirectoryEntry data = manifest.AddVolume("C").AddDirectoryEntry("data");
            FileEntry file = AddFile(data, "a.txt", "a", 10);
            file.Operation = ManifestOperation.MovedToBi;
            string binary = Path.Combine(dir, "cvd.man");
            ManifestUtils.WriteManifest(manifest, binary);

            Run("ConvertManifest", binary);

            XNamespace ns = "http://www.ralsalia.com/manifest";
            XElement written = XDocument.Load(Path.Combine(dir, "cvd.xml")).Root.Element(ns + "volume").Element(ns + "dir").Element(ns + "file");
            Assert.Equal("a.txt", (string)written.Attribute("name"));
            Assert.Equal("10", (string)written.Attribute("size"));
            Assert.Equal("addFromBi", (string)written.Attribute("op"));
            Assert.Equal(file.DataSignature.ToNormalizedString(), (string)written.Attribute("sig"));
        }

        [Fact]
        public void CvdReportCountsContentOnlyOneCvdHoldsAsUniqueAndSmallFilesAsTheirCvdsAndSkipsDeletedFiles()
        {
            var first = new Manifest();
            DirectoryEntry docs = first.AddVolume("C").AddDirectoryEntry("docs");
            AddFile(docs, "shared.doc", "shared", 2000);
            AddFile(docs, "own.txt", "own", 1000);
            AddFile(docs, "small.txt", "small", 10);
            AddFile(docs, "gone.txt", "own", 1000).Operation = ManifestOperation.Delete;
            var second = new Manifest();
            AddFile(second.AddVolume("C").AddDirectoryEntry("docs"), "shared.doc", "shared", 2000);
            var sis = new RalsaliaSis(1, 10);
            sis.Add(1, first);
            sis.Add(2, second);
            var extensions = new StringWriter();
            var summary = new StringWriter();
            var visitors = new Reports.IManifestVisitor[] { new MultiManifestVisitor(new ExtensionManifestVisitor(sis, 20), extensions), new CvdSummaryVisitor(sis, summary) };

            // The report's own pass over the manifests, which it keeps private; the report itself
            // stops under Mono at its I/O thread pool's completion port.
            Type pass = typeof(ServerCvdReport).GetNestedType("ManifestVisitorCollection", BindingFlags.NonPublic);
            object collection = Activator.CreateInstance(pass, new object[] { visitors });
            pass.GetMethod("VisitManifest").Invoke(collection, new object[] { 1L, first });
            pass.GetMethod("VisitManifest").Invoke(collection, new object[] { 2L, second });
            pass.GetMethod("Done").Invoke(collection, null);

            string[] rows = extensions.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            // Extension, count, count%, size, size%, unique count, unique size, unique size%
            Assert.Equal(".txt,2,50.0000,1010,20.160,1,1000,33.22", string.Join(",", rows[1].Split(',').Take(8)));
            Assert.Equal(".doc,2,50.0000,4000,79.840,0,0,0.00", string.Join(",", rows[2].Split(',').Take(8)));
            Assert.Equal(new[] { "CvdId,FileCount,FileSize,SingleCvdFileCount,SingleCvdFileSize", "1,3,3010,2,1010", "2,1,2000,0,0" },
                summary.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
            Assert.Equal(3010, sis.GetStatistics().TotalUniqueSize);
        }

        [Fact]
        public void WorkloadAnalysisLeavesClientLoadersOutAndAveragesUploadsPerClientAndDay()
        {
            string log = Path.Combine(dir, "SubTransaction.csv");
            File.WriteAllLines(log, new[]
            {
                "ID, PvdId, PvdName, StartTime, EndTime, TrnType, TrnStatus, TotalFileCount, TotalDataSize, PostDedupDataSize, ActualTransferSize",
                "1, 7, pc7, 3/7/2014 9:00:00 AM, 3/7/2014 9:10:00 AM, 5, 0, 10, 4000000, 2000000, 1000000",
                "2, 7, pc7, 3/7/2014 1:00:00 PM, 3/7/2014 1:30:00 PM, 5, 0, 30, 8000000, 2000000, 3000000",
                "3, 8, pc8, 3/7/2014 9:05:00 AM, 3/7/2014 9:20:00 AM, 5, 0, 20, 6000000, 2000000, 2000000",
                "4, 8, pc8, 3/8/2014 9:05:00 AM, 3/8/2014 9:20:00 AM, 6, 0, 100, 9000000, 2000000, 5000000",
                "5, 9, ClientLoader1, 3/7/2014 9:05:00 AM, 3/7/2014 9:20:00 AM, 5, 0, 900, 9000000, 2000000, 5000000",
            });

            string output = Run("WorkloadAnalysis", log);

            Assert.Contains("Total number of clients: 2", output);
            Assert.Contains("Statistics for SteadyState:", output);
            Assert.Contains("  Files per upload, 20, 10, 30", output);
            Assert.Contains("  Transfer per upload, 2000000, 1000000, 3000000", output);
            // Three steady-state uploads of two clients on one day: 3 / 2, truncated.
            Assert.Contains("  Average user uploads per day: 1", output);
            Assert.Contains("Statistics for Day0:" + Environment.NewLine + "Type, Average, Min, Max" + Environment.NewLine + "  Files per upload, 100, 100, 100", output);
        }

        [Fact]
        public void WorkloadAnalysisReadsTheDumpFromStandardInputForTheDoubleDash()
        {
            var previous = Console.In;
            Console.SetIn(new StringReader(string.Join(Environment.NewLine, new[]
            {
                "ID, PvdId, PvdName, StartTime, EndTime, TrnType, TrnStatus, TotalFileCount, TotalDataSize, PostDedupDataSize, ActualTransferSize",
                "1, 7, pc7, 3/7/2014 9:00:00 AM, 3/7/2014 9:10:00 AM, 5, 0, 10, 4000000, 2000000, 1000000",
            })));
            string output;
            try
            {
                output = Run("WorkloadAnalysis", "--");
            }
            finally
            {
                Console.SetIn(previous);
            }

            Assert.Contains("Total number of clients: 1", output);
            Assert.Contains("  Files per upload, 10, 10, 10", output);
        }

        [Fact]
        public void WorkloadAnalysisExtendedPrintsEachPerCvdDayValueUnderItsHeaderColumn()
        {
            string log = Path.Combine(dir, "SubTransaction.csv");
            File.WriteAllLines(log, new[]
            {
                "ID, PvdId, PvdName, StartTime, EndTime, TrnType, TrnStatus, TotalFileCount, TotalDataSize, PostDedupDataSize, ActualTransferSize",
                "1, 7, pc7, 3/7/2014 9:00:00 AM, 3/7/2014 9:10:00 AM, 5, 0, 10, 4000000, 2000000, 1000000",
                "2, 7, pc7, 3/7/2014 1:00:00 PM, 3/7/2014 1:30:00 PM, 5, 0, 30, 8000000, 4000000, 3000000",
            });

            string output = Run("WorkloadAnalysis", "-extended", log);

            string[] lines = output.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            int header = Array.IndexOf(lines, "Per-cvd statistics for Cvd: 7 Type: SteadyState:") + 1;
            // Averages of files, data, post-dedup data and transfer, then their totals and the upload count.
            Assert.Equal(new DateTime(2014, 3, 7).ToShortDateString() + ", 7, 20, 6, 3, 2, 40, 12, 6, 4, 2", lines[header + 1]);
            Assert.Equal(lines[header].Split(',').Length, lines[header + 1].Split(',').Length);
        }

        [Fact]
        public void UpgradeStepsEachHaveTheirOwnVersionUpToTheRelease()
        {
            int[] versions = typeof(ServerUpgrade20ToLatest).GetMethods()
                .SelectMany(step => step.GetCustomAttributes(typeof(ServerUpgrade20ToLatest.SqlUpgradeCommand), false))
                .Select(step => ((ServerUpgrade20ToLatest.SqlUpgradeCommand)step).Version).OrderBy(version => version).ToArray();

            // Unique and above the floor of 51 that an upgrade starts from, so that each step runs;
            // not contiguous, as steps 252 and 263-284 are not in the tree and the runner steps over them.
            Assert.Equal(versions.Distinct(), versions);
            Assert.True(versions[0] > 51);
            Assert.Equal(versions.Last(), ServerUpgrade20ToLatest.PrepareUpgradeActions());
            Assert.Equal(versions.Last(), ServerUpgrade20ToLatest.GetReleaseVersion());
        }
    }
}
