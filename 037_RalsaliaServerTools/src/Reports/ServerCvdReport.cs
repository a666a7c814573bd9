/*
 * Command-line report over CVD manifests in a storage root, run once for each volume. Arguments
 * give the storage root, an output directory, an optional CVD id range and option flags. The flags
 * land in a shared bool array and a static privacy switch. Each volume gets a fresh in-memory SIS.
 * Phase one loads every selected CVD manifest into it, and SIS visitors then write their CSV
 * reports from it. Phase two streams each manifest's non-deleted file nodes through manifest
 * visitors that also hold that SIS. The SIS must be fully built before either set of visitors
 * runs, and the SIS dump is written last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem.Flattening;
using Ralsalia.Server.Tools.Common;
using Ralsalia.Server.Tools.Reports.Sis;
using Ralsalia.Server.Tools.Reports.SisVisitors;
using Ralsalia.Common;
using Ralsalia.Server.Tools.Reports.ManifestVisitors;

using static System.String;

namespace Ralsalia.Server.Tools.Reports
{
    [DevTool("Analysis", "Comprehensive storage usage and dedup statistics by CVD/file/extension/location")]
    public class ServerCvdReport
    {
        private readonly ArgsParser args;
        private readonly NativeFileSystem fileSystem;

        /// <summary>
        /// Reads leading dash options first, then two or three positional arguments, and turns the
        /// optional range argument into cvdFilter. Any invalid input ends the process through
        /// PrintUsage.
        /// </summary>
        private class ArgsParser : ArgsParserBase
        {
            public readonly string storageRoot;
            public readonly string outDir;
            /// <summary>
            /// Always assigned by the constructor. With no range argument it accepts every id.
            /// </summary>
            public readonly Predicate<long> cvdFilter;

            /// <summary>
            /// Indexed by the AdvancedOptions constants, so the array length is
            /// AdvancedOptions.Count.
            /// </summary>
            public readonly bool[] options = new bool[AdvancedOptions.Count];

            public override void UsageAndExit(string error)
            {
                PrintUsage(error);
            }

            private void PrintUsage(string error)
            {
                // A null error prints no error line, only the usage text.
                if (error != null)
                    Console.WriteLine(error + "\n");

                Console.WriteLine("\nThis utility creates a report on cvd's included in EvteTo Mirage storage.");
                Console.WriteLine("\nUsage: {0} [Parameters] <storage root> <output dir> [<cvd range>] ",
                    typeof (ServerCvdReport).Name);
                Console.WriteLine("\nParameters:");
                Console.WriteLine("  <storage root> - path to any EvteTo Mirage storage root");
                Console.WriteLine("  <output dir> - path to output directory where all output files will be created");
                Console.WriteLine(
                    "  <cvd range> - specify which cvd id's should be included in the report. Use either a " +
                    "single cvd number or range, in the format 'firstCvd-lastCvd[,first-last]' [default - all cvd's]");

                // Options are read in order, so this extra help appears only if -advanced came
                // before the argument that failed. "-advanced" alone fails the argument count and
                // so prints the full help.
                if (options[AdvancedOptions.ShowAdvancedOptions])
                {
                    Console.WriteLine("The report contains several files, all files are in csv format:\n\n");
                    Console.WriteLine("Following describes the report files:");
                    Console.WriteLine("SummarySis.csv – see summarySisReport option.");
                    Console.WriteLine("SummaryCvd.csv – see summaryCvdReport option.");
                    Console.WriteLine("Largest.csv – see largestEntriesReport option.");
                    Console.WriteLine("CvdExt.csv – see extensionsReport option.");
                    Console.WriteLine("CvdRoot.csv – see rootPathReport option.");
                    Console.WriteLine("SizeSaver.csv - see largestSavingsEntriesReport option");
                    Console.WriteLine("hottest.csv - see hottestEntriesReport option.");

                    Console.WriteLine("\nOptions:");
                    Console.WriteLine("-perCvdReport - Create per cvd report files [default - no per-cvd report files are created]");
                    Console.WriteLine("-hidefilenames - report will display '***' instead of full-path samples, otherwise, will display the real full-path [default - privacy mode]");
                    Console.WriteLine("-thisVolumeOnly - report will be collected for the supplied volume only [default - all volumes]");
                    Console.WriteLine();
                    Console.WriteLine("-largestEntriesReport - largest 500 files in the Sis. Foreach file the report specify the number of links");
                    Console.WriteLine("-largestSavingsEntriesReport - 500 files that save most storage, i.e., (nLinks-1)*FileSize");
                    Console.WriteLine("-hottestEntriesReport - 500 files with most links, for each file provides some samples, and also the storage savings (n-1)*FileSize.");
                    Console.WriteLine("-extensionsReport - List all file extensions and provides total size per extension and list of largest entries per extension (cvd, path and size");
                    Console.WriteLine("-rootPathReport - List all root paths (up to 2 dirs deep) and provides total size per path and list of largest entries per path (cvd, path and size).");
                    Console.WriteLine("                  Note that the calculation is such that parent dir contains a sum of subdirs, e.g., c:\\users shows 22GB of unique file size which is the sum of all child dirs.");
                    Console.WriteLine("-summaryCvdReport - per cvd statistics");
                    Console.WriteLine("-summarySisReport - summary of SIS statistics, including size histogram");
                    Console.WriteLine("-minimumMeaningfulSize - followed by size in KB. data will be collected for files of at least this size.");
                    Console.WriteLine("-dumpManifests - optionally deserialize the manifests. (WARNING: takes a long time)");
                    Console.WriteLine("-dumpSis - optionally create full SIS report (WARNING: takes a long time)");
                }
                Console.WriteLine();
                // Exits with code -1, so no caller ever goes on with a parser built from invalid
                // arguments.
                Environment.Exit(-1);
            }

            // ReSharper disable once InconsistentNaming
            internal static class AdvancedOptions
            {
                /// <summary>
                /// Each constant is a slot in the options array. Count is the last slot plus one
                /// (14), so a new option must be added before Count and Count updated with it.
                /// </summary>
                public const int ShowAdvancedOptions = 0;
                public const int CreatePerCvdReport = 1;
                public const int PrivacyMode = 2;
                public const int ThisVolumeOnly = 3;
                public const int LargestEntriesReport = 4;
                public const int LargestSavingsEntriesReport = 5;
                public const int HottestEntriesReport = 6;
                public const int ExtensionsReport = 7;
                public const int RootPathReport = 8;
                public const int SummaryCvdReport = 9;
                public const int SummarySisReport = 10;
                public const int DumpManifests = 11;
                public const int DumpSis = 12;
                public const int MinimumMeaningfulSize = 13;

                internal const int Count = MinimumMeaningfulSize + 1;
            }

            /// <summary>
            /// Exits through UsageAndExit before any parsing when no arguments are given at all.
            /// </summary>
            public ArgsParser(string[] args)
            {
                if (args.Length == 0)
                    UsageAndExit();

                var currArg = 0;

                SetDefaultOptionModifiers();

                ExtractAdvancedOptionModifiers(args, ref currArg);

                // Counts the positional arguments left after the options; it is used only in the
                // error text.
                var extra = args.Length - currArg;

                // For "-dumpsis root out 1-5", currArg is 1 after the options and the length is 4,
                // so 1 + 3 matches and the range is read.
                if (currArg + 2 != args.Length && currArg + 3 != args.Length)
                    PrintUsage("\nWrong number of arguments, expected: 2-3, Got: " + extra + "\n");

                storageRoot = args[currArg++];
                outDir = args[currArg++];

                if (currArg >= args.Length)
                {
                    cvdFilter = (id) => true;
                    return;
                }

                var arg = args[currArg];
                var ranges = ParseMultiRange(arg);

                // Both ends of each range are inclusive: a range with Min 3 and Max 7 accepts 3
                // and 7 and rejects 8. The first matching range returns true.
                cvdFilter = (id) =>
                {
                    foreach (var range in ranges)
                        if (range.Min <= id && id <= range.Max)
                            return true;
                    return false;
                };
            }

            /// <summary>
            /// Sets the starting value of every slot before the flags are read, so a flag can only
            /// turn a slot on or off from these values.
            /// </summary>
            private void SetDefaultOptionModifiers()
            {
                options[AdvancedOptions.ShowAdvancedOptions] = false;
                options[AdvancedOptions.PrivacyMode] = false;
                options[AdvancedOptions.LargestEntriesReport] = true;
                options[AdvancedOptions.LargestSavingsEntriesReport] = true;
                options[AdvancedOptions.HottestEntriesReport] = false;
                options[AdvancedOptions.RootPathReport] = true;
                options[AdvancedOptions.CreatePerCvdReport] = false;
                options[AdvancedOptions.ThisVolumeOnly] = false;
                options[AdvancedOptions.SummarySisReport] = true;
                options[AdvancedOptions.DumpManifests] = false;
                options[AdvancedOptions.ExtensionsReport] = true;
                options[AdvancedOptions.SummaryCvdReport] = true;
                options[AdvancedOptions.DumpSis] = false;
                options[AdvancedOptions.MinimumMeaningfulSize] = false;
            }

            // ReSharper disable once FunctionComplexityOverflow
            private void ExtractAdvancedOptionModifiers(string[] args, ref int argsIdx)
            {
                // Stops at the first argument that does not start with '-'. Any positional
                // argument that begins with '-' would be read as an option.
                while (argsIdx < args.Length && args[argsIdx][0]=='-' )
                {
                    // Matching is case-insensitive, because the argument is lowercased before the
                    // switch.
                    switch (args[argsIdx].ToLower())
                    {
                        case "-percvdreport":
                            options[AdvancedOptions.CreatePerCvdReport] = true;
                            break;
                        case "-noprivacymode":
                            options[AdvancedOptions.PrivacyMode] = false;
                            break;
                        case "-hidefilenames":
                            options[AdvancedOptions.PrivacyMode] = true;
                            break;
                        case "-advanced":
                            options[AdvancedOptions.ShowAdvancedOptions] = true;
                            break;
                        case "-thisvolumeonly":
                            options[AdvancedOptions.ThisVolumeOnly] = true;
                            break;
                        case "-largestentriesreport":
                            options[AdvancedOptions.LargestEntriesReport] = true;
                            break;
                        case "-largestsavingsentriesreport":
                            options[AdvancedOptions.LargestSavingsEntriesReport] = true;
                            break;
                        case "-hottestentriesreport":
                            options[AdvancedOptions.HottestEntriesReport] = true;
                            break;
                        case "-extensionsreport":
                            options[AdvancedOptions.ExtensionsReport] = true;
                            break;
                        case "-rootpathreport":
                            options[AdvancedOptions.RootPathReport] = true;
                            break;
                        case "-summarycvdreport":
                            options[AdvancedOptions.SummaryCvdReport] = true;
                            break;
                        case "-summarysisreport":
                            options[AdvancedOptions.SummarySisReport] = true;
                            break;
                        case "-dumpmanifests":
                            options[AdvancedOptions.DumpManifests] = true;
                            break;
                        case "-dumpsis":
                            options[AdvancedOptions.DumpSis] = true;
                            break;
                        // This flag records that the option was present. The size value that
                        // follows it is skipped, so it is not treated as a positional one.
                        case "-minimummeaningfulsize":
                            options[AdvancedOptions.MinimumMeaningfulSize] = true;
                            ++argsIdx;
                            break;
                        default:
                            // Any unrecognised dash argument ends the process with usage text.
                            PrintUsage("Unknown option: " + args[argsIdx] + " See usage");
                            break;
                    }
                    ++argsIdx;
                }
            }
        }

        public static void Main(string[] args)
        {
            new ServerCvdReport(new ArgsParser(args)).Run();
        }

        /// <summary>
        /// In privacy mode every path turns into "***", the directory separator, "*", and then
        /// whatever ReportUtils.GetExtension returns for the path. Otherwise the path is returned
        /// unchanged.
        /// </summary>
        public static string PathToPrivate(string path)
        {
            if (!IsPrivacyMode)
                return path;
            var res = "***" + Path.DirectorySeparatorChar + "*";
            return res + ReportUtils.GetExtension(path);
        }
        
        /// <summary>
        /// The privacy form used for stored values keeps only what ReportUtils.GetExtension returns
        /// for the path.
        /// </summary>
        public static string PathToPrivateToStore(string path)
        {
            if (!IsPrivacyMode)
                return path;
            return ReportUtils.GetExtension(path);
        }

        private ServerCvdReport(ArgsParser args)
        {
            this.args = args;
            // The static switch is set from this instance's parsed options. Before any
            // ServerCvdReport is constructed, the static helpers see the initializer value true.
            IsPrivacyMode = args.options[ArgsParser.AdvancedOptions.PrivacyMode];
            fileSystem = new NativeFileSystem(ToolsEntryPoint.ThreadPool);
        }

        private MemorySis globalSis;
        private static bool IsPrivacyMode = true;

        /// <summary>
        /// The caller's format string is first inserted as an argument after a time prefix, so its
        /// own {0} placeholders survive the first Format and are filled by Console.WriteLine.
        /// </summary>
        private static void Message(string fmt, params object[] args)
        {
            var now = DateTime.Now;
            fmt = String.Format("[{0}] {1}", now.ToString("HH:mm:ss"), fmt);
            Console.WriteLine(fmt, args);
        }

        /// <summary>
        /// Sends every manifest node to each visitor in list order, wrapping the node pass with
        /// per-manifest start and end calls.
        /// </summary>
        private class ManifestVisitorCollection
        {
            private readonly IList<IManifestVisitor> visitorList = new List<IManifestVisitor>();

            public ManifestVisitorCollection(IEnumerable<IManifestVisitor> visitors)
            {
                // Replaces the empty list from the field initializer with a copy of the given
                // visitors.
                visitorList = new List<IManifestVisitor>(visitors);
            }

            private void Visit(ManifestNode t)
            {
                foreach (var visitor in visitorList)
                    visitor.Visit(t);
            }

            /// <summary>
            /// Calls StartManifest on every visitor, then visits only File nodes whose operation is
            /// not Delete, then calls EndManifest on every visitor. A failure in StartManifest or
            /// EndManifest is not caught here and reaches the caller.
            /// </summary>
            public void VisitManifest(long cvdId, IEnumerable<ManifestNode> manifest)
            {
                foreach (var visitor in visitorList)
                    visitor.StartManifest(cvdId);
                foreach (var node in manifest)
                {
                    if (node.Type == EntryType.File && node.Operation != ManifestOperation.Delete)
                        try
                        {
                            // If one visitor throws, the later visitors in the list miss that node
                            // only. The error is printed and the next node is processed.
                            Visit(node);
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(
                                "* Exception caught while handling cvd#{0}, continue.\nException: {1}\nNode: {2}", cvdId,
                                e.Message, node.Path);
                        }
                }
                foreach (var visitor in visitorList)
                    visitor.EndManifest();
            }

            /// <summary>
            /// Called once, after every CVD of the volume has gone through VisitManifest.
            /// </summary>
            public void Done()
            {
                foreach (var visitor in visitorList)
                    visitor.Done();
            }
        }

        private void Run()
        {
            // With ThisVolumeOnly set, only a volume whose Path equals the storage root string
            // exactly is kept. A path that differs only by case or a trailing separator is
            // excluded.
            var volumes = FilterVolumes(VolumeMountingUtils.GetVolumes(fileSystem, args.storageRoot),
                volume => !args.options[ArgsParser.AdvancedOptions.ThisVolumeOnly] || volume.Path == args.storageRoot);

            foreach(var volume in volumes)
            {
                Console.WriteLine("Running report for volume '{0}' (id: {1})", volume.Path, volume.Id);
                RunReportOnVolume(volume);
            }
        }

        /// <summary>
        /// Copies the matching volumes into a new list, keeping their order.
        /// </summary>
        private static ICollection<Volume> FilterVolumes(IEnumerable<Volume> volumes, Func<Volume, bool> predicateToInclude)
        {
            ICollection<Volume> filteredVolumes = new List<Volume>();

            foreach (var volume in volumes)
            {
                if (predicateToInclude(volume))
                {
                    filteredVolumes.Add(volume);
                }
            }
            return filteredVolumes;
        }

        /// <summary>
        /// Phase order matters: the SIS must be filled before CreateReports and phase two read it,
        /// and it is dumped only after both.
        /// </summary>
        private void RunReportOnVolume(Volume volume)
        {
            // parse all manifests
            var cvdIds = VolumeMountingUtils.ListCvds(fileSystem, volume);

            // Creates the per-volume output folder, together with any missing parent folders,
            // before any report writer opens a file in it.
            if (!Directory.Exists(Path.Combine(args.outDir, ReportUtils.VolumePath(volume))))
                Directory.CreateDirectory(Path.Combine(args.outDir, ReportUtils.VolumePath(volume)));
            
            // A new SIS for each volume keeps the statistics of one volume out of the next
            // volume's reports.
            globalSis = new RalsaliaSis(1, 10);

            BuildMemorySisFromCvds(cvdIds);

            CreateReports(volume);

            ProcessCvdManifestsAgainstMemorySis(cvdIds, volume);
           
            Console.WriteLine("Dumping {0}", ReportUtils.GetSisCsvPath(volume));

                DumpMemorySis(volume);

            Console.WriteLine("\nDone. Report files can be found at: '{0}'", args.outDir);
        }

        private void DumpMemorySis(Volume volume)
        {
                // assume not too too large memory image, acceptable to generate reports....
                using (TextWriter writer = new StreamWriter(Path.Combine(args.outDir, ReportUtils.GetSummarySisCsvPath(volume))))
                {
                    // WriteLine(object) writes the SIS's ToString text. This summary file is
                    // written on every run; the full entry dump below only with DumpSis.
                    writer.WriteLine(globalSis);
                }

            if (args.options[ArgsParser.AdvancedOptions.DumpSis])
            {
                {
                    using (TextWriter writer = new StreamWriter(Path.Combine(args.outDir, ReportUtils.GetSisCsvPath(volume))))
                    {
                        globalSis.DumpEntries(writer);
                    }
                }
            }
        }

        /// <summary>
        /// Always builds the extension, root-path and CVD summary visitors, each with its own
        /// writer, and adds two per-CVD visitors when CreatePerCvdReport is set. Each writer opens
        /// with append false, so earlier files at those paths are overwritten.
        /// </summary>
        private IManifestVisitor[] CreateManifestVisitors(Volume volume)
        {
                
            var visitors = new IManifestVisitor[]
            {
                new MultiManifestVisitor(
                    new ExtensionManifestVisitor(globalSis, 20),
                    new StreamWriter(Path.Combine(args.outDir, ReportUtils.GetCvdExtCsvPath(volume)), false)),
                new MultiManifestVisitor(
                    new RootPathManifestVisitor(globalSis, 20),
                    new StreamWriter(Path.Combine(args.outDir, ReportUtils.GetCvdRootCsvPath(volume)), false)),
                new CvdSummaryVisitor(globalSis, new StreamWriter(Path.Combine(args.outDir, ReportUtils.GetSummaryCvdCsvPath(volume)), false))
            };

            if (args.options[ArgsParser.AdvancedOptions.CreatePerCvdReport])
            {
                // Both per-CVD visitors write under the same per-CVD folder and are told apart by
                // the GetCvdExt and GetCvdRoot arguments.
                var perCvdVisitors = new IManifestVisitor[]
                {
                    new SingleManifestVisitor(new ExtensionManifestVisitor(globalSis, 20),
                        Path.Combine(args.outDir, ReportUtils.GetPerCvdCsvPath(volume)), ReportUtils.GetCvdExt()),
                    new SingleManifestVisitor(new RootPathManifestVisitor(globalSis, 20),
                        Path.Combine(args.outDir, ReportUtils.GetPerCvdCsvPath(volume)), ReportUtils.GetCvdRoot())
                };

                // Copies both arrays into one, keeping the always-on visitors first, so they see
                // each node before the per-CVD ones.
                var allVisitors = new IManifestVisitor[visitors.Length + perCvdVisitors.Length];
                visitors.CopyTo(allVisitors, 0);
                perCvdVisitors.CopyTo(allVisitors, visitors.Length);

                visitors = allVisitors;
            }            

            return visitors;
        }

        /// <summary>
        /// Runs only when DumpManifests is set. It is also called only when CreatePerCvdReport is
        /// set, so both flags are needed. For CVD 42 it writes the per-CVD folder, then 42, then
        /// 42.manifest.csv.
        /// </summary>
        private void SaveManifestPerCvd(Volume volume, long cvdId, IStreamingManifest cvdManifest)
        {
            if (args.options[ArgsParser.AdvancedOptions.DumpManifests])
            {
                var manPath = Path.Combine(Path.Combine(args.outDir, ReportUtils.GetPerCvdCsvPath(volume)), cvdId.ToString());

                if (!Directory.Exists(manPath))
                    Directory.CreateDirectory(manPath);

                using (TextWriter tw = new StreamWriter(Path.Combine(manPath, cvdId + ".manifest.csv")))
                {
                    var dumpVisitor =
                        new ManifestDumpVisitor(tw, globalSis);

                    ManifestDumpVisitor.WriteHeader(tw);

                    // Walks the streaming manifest a second time, after the visitor collection has
                    // already read it in ProcessCvdManifest.
                    ManifestOperations.VisitManifest(cvdManifest, dumpVisitor.Visit);
                }
            }
        }

        private void ProcessCvdManifestsAgainstMemorySis(IEnumerable<long> cvdIds, Volume volume)
        {
            // now we already have the content of storage pools, and we have the datasetIDs of all the cvd's. 
            // we may parse the files, but not with the sissy

            Console.WriteLine("\nCvd scan Phase 2/2");

            // The visitors are built once per volume and shared by every CVD, so their output
            // spans all selected CVDs.
            var visitors = CreateManifestVisitors(volume);

            ManifestVisitorCollection mvisitor = new ManifestVisitorCollection(visitors);
            int count = 0;
            foreach (var cvdId in cvdIds)
            {
                if (args.cvdFilter != null && !args.cvdFilter(cvdId))
                    continue;

                ProcessCvdManifest(volume, cvdId, mvisitor);

                // count grows only for CVDs that pass the filter, failed ones included, so
                // collection runs after the first, third, fifth and later odd-numbered CVDs.
                if (count++%2 == 0) // too many files will make flattening to work too hard
                {
                    GC.Collect();
                }
            }            
            // Done runs even when every CVD was skipped or failed.
            mvisitor.Done();
        }

        /// <summary>
        /// Opens the CVD's file system, checks that its manifest can be opened, then streams the
        /// manifest through the visitors. Any failure is printed and only this CVD is skipped.
        /// </summary>
        private void ProcessCvdManifest(Volume volume, long cvdId, ManifestVisitorCollection mmvisitor)
        {
            try
            {
                var flatteningFileSystem = CvdAccessor.CreateMachineFileSystem(
                    new NonClusteredServerCommonEnvironment(), new PvdId(cvdId),
                    VolumeMountingUtils.MountVolumeOfCvd(args.storageRoot, new PvdId(cvdId)), null);

                var dataOpener = flatteningFileSystem.GetLayeredFileOpener();
                // The probe stream is only tested for null and then disposed. A using block with a
                // null resource skips Dispose, so the null check inside it is reached.
                using (var manifestStream = dataOpener.OpenFileRead(new FileProperties {path = "manifest", type = FileType.MANIFEST_FILE}
                    ))
                {
                    if (manifestStream == null)
                    {
                        Message("Manifest is no longer available for Cvd {0}- skipping", cvdId);
                        return;
                    }
                }
                // The manifest is opened again here for streaming, because the probe stream above
                // is already closed.
                var cvdManifest = ManifestUtils.GetBinaryStreamingManifest(dataOpener, "manifest");
                // The file count is passed through the size formatter as well, so both numbers use
                // the same short format.
                Message("Cvd - {0} FileCount={1} FileSize={2}", cvdId, ReportUtils.NiceMathSizeFormat(cvdManifest.TotalFileCount), 
                    ReportUtils.NiceMathSizeFormat((long)cvdManifest.TotalFileSize));
                mmvisitor.VisitManifest(cvdId, cvdManifest);

                if (args.options[ArgsParser.AdvancedOptions.CreatePerCvdReport])
                    SaveManifestPerCvd(volume, cvdId, cvdManifest);
            }
            catch (RemoteStorageException)
            {
                Console.WriteLine("** Unable to access manifest for Cvd {0} - volume is not available", cvdId);
                return;
            }
            catch (Exception e)
            {
                Console.WriteLine("** Exception caught while parsing Cvd {0}, skiping. Exception: {1}", cvdId, e.Message);
                return;
            }
        }

        /// <summary>
        /// Runs the largest, hottest and size-saver visitors, each limited to 500 entries, over the
        /// SIS built in phase one. DumpAll writes their files only after the whole SIS has been
        /// walked.
        /// </summary>
        private void CreateReports(Volume volume)
        {
            SisVisitorBase[] sisVisitors =
            {
                new LargestEntriesVisitor(500, new StreamWriter(Path.Combine(args.outDir, ReportUtils.GetLargestCsvPath(volume)), false)),
                new HottestEntriesVisitor(500, new StreamWriter(Path.Combine(args.outDir,ReportUtils.GetHottestCsvPath(volume)), false)),
                new SizeSaverVisitor(500, new StreamWriter(Path.Combine(args.outDir, ReportUtils.GetSizeSaverCsvPath(volume)), false)),
            };

            var sisMultiVisitor = new SisMultiVisitor(sisVisitors);
            globalSis.Visit(sisMultiVisitor.Visit);
            sisMultiVisitor.DumpAll();
        }

        /// <summary>
        /// Phase one loads the manifest of each CVD that passes the filter into the SIS. A CVD that
        /// fails is printed and skipped, so the SIS holds only the CVDs that loaded.
        /// </summary>
        private void BuildMemorySisFromCvds(IEnumerable<long> cvdIds)
        {
            // first scan for cvd with too large cvd - globalSis starts empty
            Console.WriteLine("\nCvd scan Phase 1/2");

            foreach (var cvdId in cvdIds)
            {
                try
                {
                    if (args.cvdFilter != null && !args.cvdFilter(cvdId))
                        continue;

                    var pvdId = new PvdId(cvdId);
                    var flatteningFileSystem = CvdAccessor.CreateMachineFileSystem(
                        new NonClusteredServerCommonEnvironment(), pvdId,
                        VolumeMountingUtils.MountVolumeOfCvd(args.storageRoot, pvdId), null);

                    // cvdManifest - may be partial in case of delta
                    var cvdManifest =
                        ManifestUtils.GetBinaryStreamingManifest(flatteningFileSystem.GetLayeredFileOpener(), "manifest");
                    Message("Cvd - {0} FileCount={1} FileSize={2}", cvdId, ReportUtils.NiceMathSizeFormat(cvdManifest.TotalFileCount),
                        ReportUtils.NiceMathSizeFormat((long)cvdManifest.TotalFileSize));
                    // Add takes the id as an int, so only ids within int range keep their value.
                    globalSis.Add((int) cvdId, cvdManifest);
                }
                catch (Exception e)
                {
                    Console.WriteLine("** Exception caught while parsing cvd: {0}, skiping. Exception: {1}", cvdId,
                        e.Message);
                }
            }
        }
    }
}
