/*
 * A command-line tool that measures how each CVD's snapshots grow on a mounted storage volume and
 * writes CSV reports. Go mounts the volume and loads the gen2 signature set into a static field
 * that the nested visitor reads. For each selected CVD it then visits the full manifest at the
 * highest archive index, followed by the delta between each pair of neighbouring snapshots down to
 * index zero. Each visit fills one MyVisitor, whose counters and size heaps become a row of
 * Summary.csv, while the nodes also pass to the CsvVisitor base with a per-snapshot CSV writer.
 * The per-CVD average sizes accumulate across CVDs and can end the run once they converge.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem;
using static Ralsalia.Server.Common.FileSystem.DedupFileSystem;
using Ralsalia.Server.Common.FileSystem.Flattening;
using Ralsalia.Server.Tools.Common;
using Ralsalia.Server.Tools.Sis;

namespace Ralsalia.Server.Tools.Reports
{
    [DevTool("Analysis", "Storage usage and dedup statistics of CVD snapshots")]
    public class ServerArchiveReport
    {
        private readonly ArgsParser args;

        /// <summary>
        /// Average snapshot size in bytes for each processed CVD; this is the sample that
        /// ThrowEnoughCvdsExceptionIfNeeded tests for convergence.
        /// </summary>
        private readonly Dictionary<PvdId, long> snapshotAverageSizes =
            new Dictionary<PvdId, long>();

        private TextWriter summaryWriter;

        /// <summary>
        /// Static so the nested visitor can test signatures without a reference to the report;
        /// ReadGen2Cache must fill it before any manifest is visited.
        /// </summary>
        private static SyncSet<Signature> gen2Signatures;
        private IDedupFileSystem mountedFs;

        private ServerArchiveReport(ArgsParser args)
        {
            this.args = args;
        }

        public static void Main(string[] args)
        {
            new ServerArchiveReport(new ArgsParser(args)).Go();
        }

        /// <summary>
        /// The volume is mounted and the gen2 set loaded before any CVD is processed, and
        /// Summary.csv stays open across all CVDs with one row per snapshot. Each directory name
        /// under CVD\ must parse as a number, and the id is narrowed to int only for the filter. An
        /// EnoughCvdsException ends the loop and prints the mean of the CVD averages in GiB before
        /// the writer is closed.
        /// </summary>
        public void Go()
        {
            var filesystem = new NativeFileSystem(ToolsEntryPoint.ThreadPool);

            mountedFs = VolumeMountingUtils.MountVolume(filesystem, args.storageRoot);
            ReadGen2Cache(filesystem);

            if (Directory.Exists(args.outDir) == false)
            {
                Directory.CreateDirectory(args.outDir);
            }

            summaryWriter = new StreamWriter(Path.Combine(args.outDir, "Summary.csv"), false);
            summaryWriter.WriteLine("cvdId, StartDate, EndDate, Duration(D), FilesAddedSize, FilesAddedCount, FilesUpdatedSize, FilesUpdatedCount, DiffFilesUpdatedSize, DiffFilesUpdatedCount, FilesDeletedCount, FilesDeletedSize, Entry1(Path;size), Entry2, ...");
            try
            {
                foreach (var cvdId in mountedFs.ListDirectories(@"CVD\"))
                {
                    long inum = long.Parse(cvdId);
                    if (args.cvdFilter == null || args.cvdFilter((int)inum))
                        GoCvd(new PvdId(inum));
                }
            }
            catch (EnoughCvdsException e)
            {
                Console.WriteLine("Total Average Snapshot size: {0:F2}", e.Average / Math.Pow(1024, 3));
            }

            summaryWriter.Close();
        }

        private void ReadGen2Cache(NativeFileSystem nativeFileSystem)
        {
            var sisGen2Integrity = new SisGen2Integrity(nativeFileSystem, args.storageRoot, Console.Out);
            sisGen2Integrity.ReadGen2Cache();
            gen2Signatures = sisGen2Integrity.GetGen2Cache();
        }

        /// <summary>
        /// The highest archive index is treated as the oldest snapshot and visited in full; each
        /// lower index is then compared with its predecessor through a delta manifest. diffFileSize
        /// is read with the same indices as archives, so the archive folders found on disk must
        /// match GetArchivedVersions in count and order. For three archives, the visits are 2
        /// (full), 1 (delta 2→1) and 0 (delta 1→0), and the average divides the summed sizes by 3.
        /// </summary>
        private void GoCvd(PvdId id)
        {
            var ffs = CvdAccessor.CreateMachineFileSystem(new NonClusteredServerCommonEnvironment(), id, mountedFs, null);
            var archives = ffs.GetArchivedVersions();
            if (archives.Count == 0)
            {
                Console.Out.WriteLine("[{0}] - cvd: {1} has no snapshots", DateTime.Now.ToString("HH:mm:ss"), id);
                return;
            }

            List<long> diffFileSize = CalcDiffFileSizeForAllSnapshots(id);

            var cvdOutRoot = Path.Combine(args.outDir, id.Id.ToString(CultureInfo.InvariantCulture));
            if (Directory.Exists(cvdOutRoot) == false)
                Directory.CreateDirectory(cvdOutRoot);

            var archiveOpener = ffs.GetArchiveOpener(archives[archives.Count - 1]);
            var oldManifest = ManifestUtils.ReadManifest(archiveOpener, "manifest");
            long totalSnapshotSize = 0;

            MyVisitor visitor;
            ProcessFirstUpload(oldManifest, cvdOutRoot, out visitor);

            CalcTotalSnapshotSizeAndPrintSummary(id, archives.Count - 1, archives, ref totalSnapshotSize, visitor, diffFileSize);

            // oldManifest holds the previous full manifest, not the delta, so each delta is taken
            // only against the immediate neighbour.
            for (int current = archives.Count - 2; current >= 0; --current)
            {
                var resultManifest = LoadAndProcessManifests(oldManifest, cvdOutRoot, archives, current, ffs,
                    out visitor);
                CalcTotalSnapshotSizeAndPrintSummary(id, current, archives, ref totalSnapshotSize, visitor, diffFileSize);
                oldManifest = resultManifest;
            }

            CalculateAverages(id, archives, totalSnapshotSize);
        }

        /// <summary>
        /// A snapshot's size is the bytes of newly added files plus the on-disk size of its archive
        /// folder; updated files add nothing here.
        /// </summary>
        private void CalcTotalSnapshotSizeAndPrintSummary(PvdId id, int current, IList<ArchiveInfo> archives, ref long totalSnapshotSize, MyVisitor visitor, List<long> diffFileSize)
        {
            totalSnapshotSize += visitor.FilesAddedLength + diffFileSize[current];
            PrintSummary(id, current, visitor, diffFileSize, archives);
        }

        private void PrintSummary(PvdId id, int current, MyVisitor visitor, List<long> diffFileSize, IList<ArchiveInfo> archives)
        {
            WriteSummary(id, visitor, diffFileSize, archives, current);

            // After the fixed columns, each row lists the entries of the added heap and then the
            // updated heap. Each entry is a tag, its path with commas turned into semicolons, and
            // its size, so rows vary in length.
            foreach (var entry in visitor.addedNodes.ReverseSortedValues())
            {
                summaryWriter.Write("Add, {0}, {1}, ", entry.Path.Replace(',', ';'), entry.Size);
            }

            foreach (var entry in visitor.updatedNodes.ReverseSortedValues())
            {
                summaryWriter.Write("Updated, {0}, {1}, ", entry.Path.Replace(',', ';'), entry.Size);
            }

            summaryWriter.WriteLine();
            summaryWriter.Flush();
        }

        private void ProcessFirstUpload(IManifest oldManifest, string cvdOutRoot, out MyVisitor visitor)
        {
            var diffFile = new StreamWriter(Path.Combine(cvdOutRoot, "Centralization.csv"));
            ProcessManifest(out visitor, oldManifest, diffFile);
            diffFile.Close();
        }

        /// <summary>
        /// Returns the new full manifest rather than the delta, so the caller can diff the next
        /// snapshot against it. The CSV is named after the earlier and later archive times.
        /// </summary>
        private static IManifest LoadAndProcessManifests(IManifest oldManifest, string cvdOutRoot,
            IList<ArchiveInfo> archives, int current, IFlatteningFileSystem ffs, out MyVisitor visitor)
        {
            var archiveOpener = ffs.GetArchiveOpener(archives[current]);
            var newManifest = ManifestUtils.ReadManifest(archiveOpener, "manifest");
            var resultManifest = ManifestOperations.DeltaManifest(oldManifest, newManifest);
            var diffFile = new StreamWriter(
                Path.Combine(cvdOutRoot,
                    string.Format(@"{0}-{1}.csv", archives[current + 1].ArchiveTime.ToString("d_MMM_HHmm"), archives[current].ArchiveTime.ToString("d_MMM_HHmm"))),
                false);
            ProcessManifest(out visitor, resultManifest, diffFile);
            diffFile.Close();
            return newManifest;
        }

        /// <summary>
        /// visitor.Visit is bound through the MyVisitor type, so its hiding Visit runs and applies
        /// the filters and counters before handing each node to the base.
        /// </summary>
        private static void ProcessManifest(out MyVisitor visitor, IManifest resultManifest, StreamWriter diffFile)
        {
            visitor = new MyVisitor(diffFile, gen2Signatures);
            CsvVisitor.WriteHeader(diffFile);
            ManifestOperations.VisitManifest(resultManifest, visitor.Visit);
        }

        /// <summary>
        /// archives is not empty here because GoCvd returns early in that case. The average uses
        /// integer division, so it is in whole bytes; the GiB figure is only logged.
        /// </summary>
        private void CalculateAverages(PvdId id, IList<ArchiveInfo> archives, long totalSnapshotSize)
        {
            long average = totalSnapshotSize / archives.Count;
            Console.Out.WriteLine("[{0}] - cvd: {1}, average snapshot size(GB): {2:F2} ", DateTime.Now.ToString("HH:mm:ss"), id, average / (1024f * 1024 * 1024));
            snapshotAverageSizes.Add(id, average);

            ThrowEnoughCvdsExceptionIfNeeded();
        }

        /// <summary>
        /// Takes the mean and population standard deviation of the per-CVD averages. It throws when
        /// -DontStop was not given, more than five CVDs are in, and the deviation is below a tenth
        /// of the mean. For six CVDs that all average 10 GB, the deviation is 0, which is below 1
        /// GB, so the run stops.
        /// </summary>
        private void ThrowEnoughCvdsExceptionIfNeeded()
        {
            var average = snapshotAverageSizes.Sum(pair => pair.Value) / snapshotAverageSizes.Count;
            double std = Math.Sqrt(snapshotAverageSizes.Sum(pair => Math.Pow((pair.Value - average), 2)) / snapshotAverageSizes.Count);
            if (args.shouldThrowIfAverageConverges && snapshotAverageSizes.Count > 5 && (average * 0.1) > std)
                throw new EnoughCvdsException(average, std);
        }

        /// <summary>
        /// A higher index is earlier, so archives[current + 1] supplies the StartDate column (held
        /// in endDate) and the duration in days up to archives[current]. The oldest snapshot has no
        /// predecessor, so it gets an empty start and a NaN duration. The DiffFilesUpdatedSize
        /// column comes from the archive folder size in diffFileSize.
        /// </summary>
        private void WriteSummary(PvdId id, MyVisitor visitor, List<long> diffFileSize,
            IList<ArchiveInfo> archives, int current)
        {
            string endDate;
            double duration;
            if (current + 1 < archives.Count)
            {
                endDate = archives[current + 1].ArchiveTime.ToString("MM/d/yy HH:mm");
                var timeSpan = archives[current].ArchiveTime.Subtract(archives[current + 1].ArchiveTime);
                duration = timeSpan.TotalDays;
            }
            else
            {
                endDate = string.Empty;
                duration = double.NaN;
            }

            summaryWriter.Write("{0},{1},{2}, {3:F1}, {4}, {5}, {6}, {7}, {8}, {9}, {10}, {11}, ",
                id, endDate, archives[current].ArchiveTime.ToString("MM/d/yy HH:mm"), duration, visitor.FilesAddedLength,
                visitor.FilesAddedCount, visitor.FilesUpdatedLength, visitor.FilesUpdatedCount,
                diffFileSize[current], visitor.DiffFilesUpdatedCount, visitor.FilesDeletedCount, visitor.FilesDeletedSize);
        }

        /// <summary>
        /// Mounts CVD\&lt;id&gt;\Machine and, for each subdirectory holding a ".archive" entry,
        /// records the total size of the files beneath it, in enumeration order.
        /// </summary>
        private List<long> CalcDiffFileSizeForAllSnapshots(PvdId id)
        {
            var mountedCvd = new MountedFileSystem(mountedFs, StringUtils.ConcatPath(@"CVD\", id.ToString(), @"\Machine"));

            var diffFileSize = new List<long>();
            foreach (var archiveRoot in mountedCvd.EnumerateDirectoryContents(string.Empty))
            {
                if (archiveRoot.IsDir == false) continue;

                if (FolderIsArchive(mountedCvd, archiveRoot.Name))
                {
                    diffFileSize.Add(CalcSizeOfFolder(mountedCvd, archiveRoot.Name));
                }
            }

            return diffFileSize;
        }

        /// <summary>
        /// Sums the direct files first, then walks the subdirectories breadth-first, using the list
        /// as a queue. Files without a size count as zero.
        /// </summary>
        private long CalcSizeOfFolder(MountedFileSystem mountedCvd, string archiveRoot)
        {
            long size = mountedCvd.EnumerateDirectoryContents(archiveRoot)
                .Where(file => !file.IsDir)
                .Sum(file => file.Size).Value;

            var dirs_q = new List<string>();
            dirs_q.AddRange(mountedCvd.EnumerateDirectoryContents(archiveRoot)
                .Where(file => file.IsDir)
                .Select(dir => StringUtils.ConcatPath(archiveRoot, dir.Name)));

            while (dirs_q.Count > 0)
            {
                string current = dirs_q[0];
                foreach (var file in mountedCvd.EnumerateDirectoryContents(current))
                {
                    if (file.IsDir)
                    {
                        dirs_q.Add(StringUtils.ConcatPath(current, file.Name));
                    }
                    else
                    {
                        size += file.Size ?? 0;
                    }
                }

                dirs_q.RemoveAt(0); // we iterates a list and it is more convenient(saves an index field) to use a list than a queue
            }

            return size;
        }

        private bool FolderIsArchive(MountedFileSystem mountedCvd, string archiveRoot)
        {
            return mountedCvd.Exists(new FileProperties { path = StringUtils.ConcatPath(archiveRoot, ".archive") });
        }

        /// <summary>
        /// Leading arguments starting with '-' are options. After them, exactly two or three must
        /// remain: the storage root, the output directory and an optional CVD range list. Without
        /// ranges every CVD passes the filter; with them an id passes if it lies within any range,
        /// both ends inclusive.
        /// </summary>
        private class ArgsParser : ArgsParserBase
        {
            public readonly bool shouldThrowIfAverageConverges = true;
            public readonly string storageRoot;
            public readonly string outDir;
            public readonly Predicate<int> cvdFilter;

            public override void UsageAndExit(string error)
            {
                if (error != null)
                    Console.WriteLine(error + "\n");
                Console.WriteLine("Usage: {0} [Options] <storage root> <output dir> [<cvd range>]",
                    typeof(ServerArchiveReport).Name);
                Console.WriteLine("Options:");
                Console.WriteLine(
                    "\t -DontStop (The report will run on all provided CVDs, whether or not the average converges)");

                Environment.Exit(-1);
            }

            public ArgsParser(string[] args)
            {
                int i = 0;
                while (i < args.Length && args[i][0] == '-') //Options
                {
                    switch (args[i].ToLower())
                    {
                        case "-dontstop":
                            shouldThrowIfAverageConverges = false;
                            break;
                        default:
                            Console.WriteLine("Unknown option: " + args[i] + " See usage");
                            UsageAndExit();
                            break;
                    }

                    ++i;
                }

                // check for correct number of required arguments
                if (i + 2 != args.Length
                    && i + 3 != args.Length)
                {
                    Console.WriteLine(string.Format("\nWrong number of arguments, expected: 2-3, Got: {0}\n",
                        args.Length - i));
                    UsageAndExit();
                }

                storageRoot = args[i++];
                outDir = args[i++];

                if (i == args.Length)
                {
                    cvdFilter = id => true;
                    return;
                }

                var ranges = ParseMultiRange(args[i]);

                cvdFilter = id =>
                {
                    foreach (var range in ranges)
                    {
                        if (range.Min <= id && id <= range.Max)
                            return true;
                    }

                    return false;
                };
            }
        }

        /// <summary>
        /// Counters for one manifest visit, plus two heaps built with 10 and a comparator that
        /// places larger files first.
        /// </summary>
        private class MyVisitor : CsvVisitor
        {
            private const long DiffFileMinSize = 10 * 1024 * 1024;
            private static readonly List<string> LargeFileIncludeList = new List<string> { ".pst"/*outlook data file*/ };

            private static readonly List<string> LargeFileExcludeList = new List<string>
            {
                ".iso", ".exe", ".dll", ".zip", ".rar"
            };

            public Reports.Sis.LimitedSizeHeap<FileEntry> addedNodes;
            public Reports.Sis.LimitedSizeHeap<FileEntry> updatedNodes;

            public MyVisitor(TextWriter writer, SyncSet<Signature> signatures)
                : base(writer, signatures)
            {
                this.addedNodes = new Reports.Sis.LimitedSizeHeap<FileEntry>(10, (left, right) =>
                {
                    if (left.Size < right.Size) return 1;
                    if (left.Size > right.Size) return -1;
                    return 0;
                });
                this.updatedNodes = new Reports.Sis.LimitedSizeHeap<FileEntry>(10, (left, right) =>
                {
                    if (left.Size < right.Size) return 1;
                    if (left.Size > right.Size) return -1;
                    return 0;
                });
            }

            public long FilesAddedLength { get; private set; }
            public long FilesUpdatedLength { get; private set; }
            public long FilesAddedCount { get; private set; }
            public long FilesUpdatedCount { get; private set; }
            public long DiffFilesUpdatedCount { get; private set; }
            public long FilesDeletedCount { get; private set; }
            public long FilesDeletedSize { get; private set; }

            private static bool IsInExtensionList(string name, IEnumerable<string> list)
            {
                foreach (var s in list)
                {
                    if (StringUtils.EndsWithIgnoreCase(name, s)) return true;
                }
                return false;
            }

            /// <summary>
            /// Unlike ReportUtils.IsDiffFile, this version includes only .pst, excludes fewer
            /// extensions, and matches the end of the whole name case-insensitively.
            /// </summary>
            private static bool IsDiffFile(FileEntry file)
            {
                if (file.Size < DiffFileMinSize) return false;

                if (IsInExtensionList(file.Name, LargeFileIncludeList)) return true;

                if (IsInExtensionList(file.Name, LargeFileExcludeList)) return false;

                return true;
            }

            /// <summary>
            /// Hides the base Visit rather than overriding it, so it runs only through a MyVisitor
            /// reference. Only file nodes with data content count, and those whose signature is in
            /// the gen2 set are skipped, with no CSV row. Updated diff files raise only their
            /// count, yet still enter the updated heap.
            /// </summary>
            public new void Visit(ManifestNode node)
            {
                if (node.Type != EntryType.File)
                    return;

                if (node.Content != ManifestContent.Data && node.Content != ManifestContent.Both)
                    return;

                FileEntry file = (FileEntry)node;
                if (ServerArchiveReport.gen2Signatures.Contains(file.DataSignature) == true)
                    return; // file exists on another CVD

                if (node.Operation == ManifestOperation.Add)
                {
                    FilesAddedLength += file.Size;
                    ++FilesAddedCount;
                    addedNodes.Enqueue(file);
                }

                if (node.Operation == ManifestOperation.Update)
                {
                    if (IsDiffFile(file))
                    {
                        ++DiffFilesUpdatedCount;
                    }
                    else
                    {
                        FilesUpdatedLength += file.Size;
                        ++FilesUpdatedCount;
                    }

                    updatedNodes.Enqueue(file);
                }

                if (node.Operation == ManifestOperation.Delete)
                {
                    ++FilesDeletedCount;
                    FilesDeletedSize += file.Size;
                }

                base.Visit(node);
            }
        }
    }
}
