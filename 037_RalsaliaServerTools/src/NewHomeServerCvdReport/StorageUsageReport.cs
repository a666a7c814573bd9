/*
 * Produces CSV storage usage reports for each volume found under a storage root, with one output
 * directory per volume. Main parses the command line into ArgsParser, which exits the process with
 * usage text on bad input. Run then lists the volumes, filters them and reports on each in turn.
 * For each volume, visitors tied to a shared RalsaliaSis are built from the option flags, and
 * every cvd id accepted by the range filter has its manifest read. The static privacy flag is set
 * once in the constructor and read by the static path helpers, so those helpers mask paths until
 * an instance is built with privacy mode off.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using System.IO;
using Ralsalia.Common.Manifest;
using Ralsalia.Server.Tools.Common;
using static Ralsalia.Common.Constants;
using Ralsalia.Server.Tools.NewHomeServerCvdReport.ManifestVisitors;
using Ralsalia.Server.Tools.NewHomeServerCvdReport.Sis;
using Ralsalia.Server.Tools.Reports;
using Ralsalia.Common.Resources;


namespace Ralsalia.Server.Tools.NewHomeServerCvdReport
{
    [PublicTool]
    public partial class StorageUsageReport
    {
        /// <summary>
        /// Parsed command line. ArgsParser's constructor has already exited the process on wrong
        /// arguments, so storageRoot, outDir and cvdFilter are always set here.
        /// </summary>
        private readonly ArgsParser args;
        private readonly NativeFileSystem fileSystem;
        private const int PathDepth = 2;
        /// <summary>
        /// Static so that PathToPrivate and PathToPrivateToStore work without an instance. It
        /// starts as true and is overwritten by the constructor from the PrivacyMode option, which
        /// stays true unless -noPrivacyMode is given.
        /// </summary>
        private static bool IsPrivacyMode = true;

        public static void Main(string[] args)
        {
            var storageUsageReport = new StorageUsageReport(new ArgsParser(args));
            storageUsageReport.Run();
        }

        /// <summary>
        /// Masks a sample path for display but keeps its extension. In privacy mode, any path
        /// becomes "***", the directory separator, "*", then whatever ReportUtils.GetExtension
        /// returns for it, so samples from different files with the same extension look the same.
        /// </summary>
        public static string PathToPrivate(string path)
        {
            if (!IsPrivacyMode)
                return path;

            return "***" + Path.DirectorySeparatorChar + "*" + ReportUtils.GetExtension(path);
        }

        /// <summary>
        /// Like PathToPrivate, but in privacy mode it returns only the ReportUtils.GetExtension
        /// result. With privacy mode off, the full path is returned unchanged.
        /// </summary>
        public static string PathToPrivateToStore(string path)
        {
            if (!IsPrivacyMode)
                return path;

            return ReportUtils.GetExtension(path);
        }

        private StorageUsageReport(ArgsParser args)
        {
            this.args = args;
            // This assigns the shared static flag, so a later instance would change the setting
            // for every caller of the path helpers.
            IsPrivacyMode = args.options[ArgsParser.AdvancedOptions.PrivacyMode];
            fileSystem = new NativeFileSystem(ToolsEntryPoint.ThreadPool);
        }

        /// <summary>
        /// Volumes are reported one after another on this thread, and each writes into its own
        /// subdirectory of the output directory.
        /// </summary>
        private void Run(){
            var volumes = FilterVolumes(VolumeMountingUtils.GetVolumes(fileSystem, args.storageRoot), IsVolumeIncluded);
            foreach (var volume in volumes) {
                Console.WriteLine("Running report for volume '{0}' (id: {1})", volume.Path, volume.Id);
                RunReportOnVolume(volume);
            }
        }

        /// <summary>
        /// Copies the matching volumes into a new list in their original order. An empty input
        /// gives an empty list, and Run then reports nothing.
        /// </summary>
        private static ICollection<Volume> FilterVolumes(IEnumerable<Volume> volumes, Func<Volume, bool> predicateToInclude) {
            ICollection<Volume> volumesToInclude = new List<Volume>();
            foreach (var volume in volumes)
            {
                if (predicateToInclude(volume))
                {
                    volumesToInclude.Add(volume);
                }
            }
            return volumesToInclude;
        }

        /// <summary>
        /// Lists the cvds on the volume, makes sure the per-volume output directory exists, and
        /// creates one RalsaliaSis for the whole volume with visitors bound to it, before reading
        /// the filtered cvds.
        /// </summary>
        private void RunReportOnVolume(Volume volume) {
            var cvdList = VolumeMountingUtils.ListCvds(fileSystem, volume);
            // The subdirectory name comes from ReportUtils.VolumePath, so reports for different
            // volumes do not overwrite each other under the same outDir.
            var outputDir = Path.Combine(args.outDir, ReportUtils.VolumePath(volume));
            // Directory.CreateDirectory also creates missing parent directories, so outDir itself
            // need not exist beforehand.
            if (!Directory.Exists(outputDir))
                Directory.CreateDirectory(outputDir);
            // One SIS instance per volume: the visitors created from it share it, and each new
            // volume starts from a fresh one.
            ISis sis = new RalsaliaSis();
            IList<IManifestVisitor> visitors = CreatePreSisVisitors(sis);
            var postVisitors = CreatePostSisVisitors(sis);
            // Every cvd listed on the volume that passes the cvd range filter from the command
            // line is read.
            foreach (var id in cvdList)
            {
                if (!args.cvdFilter(id))
                    continue;
                GetCvdManifest(id);
            }

            // The SIS CSV path is derived from the volume by ReportUtils.GetSisCsvPath, not from
            // outDir.
            var outputPath = ReportUtils.GetSisCsvPath(volume);
            Console.WriteLine("Dumping {0}", outputPath);

            Console.WriteLine("\nDone. Report files can be found at: '{0}'", args.outDir);
        }

        /// <summary>
        /// Builds the visitors for the pre-SIS stage. ExtensionVisitor comes before RootPathVisitor
        /// in the list, and both options default to true, so both are created unless the defaults
        /// change.
        /// </summary>
        private IList<IManifestVisitor> CreatePreSisVisitors(ISis sis)
        {
            IList<IManifestVisitor> visitors = new List<IManifestVisitor>();
            if (args.options[ArgsParser.AdvancedOptions.ExtensionsReport])
                visitors.Add(new ExtensionVisitor(sis));
            // PathDepth (2) matches the usage text for -rootPathReport, which lists root paths "up
            // to 2 dirs deep".
            if (args.options[ArgsParser.AdvancedOptions.RootPathReport])
                visitors.Add(new RootPathVisitor(sis, PathDepth));
            return visitors;
        }

        /// <summary>
        /// Returns a new empty list, so no visitors are set up for the post-SIS stage.
        /// </summary>
        private IList<IManifestVisitor> CreatePostSisVisitors(ISis sis)
        {
            return new List<IManifestVisitor>();
        }

        private bool IsVolumeIncluded(Volume volume)
        {
            // This is exact, case-sensitive string equality. The storage root from the command
            // line must match volume.Path character for character, so a different trailing
            // separator or letter case excludes the volume.
            if (args.options[ArgsParser.AdvancedOptions.ThisVolumeOnly])
                return volume.Path == args.storageRoot;
            return true;
        }

        #region ArgsParser
        /// <summary>
        /// Parses "[Options] &lt;storage root&gt; &lt;output dir&gt; [&lt;cvd range&gt;]". Every
        /// error path goes through PrintUsage, which ends the process with exit code -1, so a
        /// constructed instance always holds a root, an output dir and a filter.
        /// </summary>
        private class ArgsParser : ArgsParserBase {
            public readonly string storageRoot = null;
            public readonly string outDir = null;
            public readonly Predicate<long> cvdFilter;
            /// <summary>
            /// Indexed by the AdvancedOptions constants, with length AdvancedOptions.Count.
            /// </summary>
            public readonly bool[] options = new bool[AdvancedOptions.Count];

            internal static class AdvancedOptions {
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
                /// <summary>
                /// Must stay one greater than the highest index above, because it sizes the options
                /// array.
                /// </summary>
                internal const int Count = 13;

            }

            /// <summary>
            /// Overrides the base hook used by StringToInt and ParseMultiRange, so a bad number or
            /// range also prints usage and exits.
            /// </summary>
            public override void UsageAndExit(string error) { PrintUsage(error); }

            private void PrintUsage(string error)
            {
                if (error != null)
                    Console.WriteLine(error + "\n");
                Console.WriteLine("\nUsage: {0} [Options] <storage root> <output dir> [<cvd range>] ", typeof(StorageUsageReport).Name);
                Console.WriteLine("\nThis utility creates a report on cvd's included in EvteTo Mirage storage.");
                Console.WriteLine("\n\nParameters:");
                Console.WriteLine("<storage root> - path to any EvteTo Mirage storage root");
                Console.WriteLine("<output dir> - path to output directory where all output files will be created");
                Console.WriteLine("<cvd range> - specify which cvd id's should be included in the report. Use either a single cvd number or range, in the format 'firstCvd-lastCvd[,first-last]' [default - all cvd's]");
                // The advanced section appears only if -advanced was parsed before the error.
                // Options are read left to right, so "-advanced -bogus" shows it and "-bogus
                // -advanced" does not. With no arguments at all, usage is printed before defaults
                // are set, so this section is skipped.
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
                    Console.WriteLine("Hottest.csv - see hottestEntriesReport option.");

                    Console.WriteLine("\nOptions:");
                    Console.WriteLine("-perCvdReport - Create per cvd report files [default - no per-cvd report files are created]");
                    Console.WriteLine("-noPrivacyMode - report will contain full-path samples, otherwise, '***' is displayed instead [default - privacy mode]");
                    Console.WriteLine("-thisVolumeOnly - report will be collected for the supplied volume only [default - all volumes]");
                    Console.WriteLine();
                    Console.WriteLine("-largestEntriesReport - largest 500 files in the Sis. Foreach file the report specify the number of links");
                    Console.WriteLine("-largestSavingsEntriesReport - 500 files that save most storage, i.e., (nLinks-1)*FileSize");
                    Console.WriteLine("-hottestEntriesReport - 500 files with most links, for each file provides some samples, and also the storage savings (n-1)*FileSize.");
                    Console.WriteLine("-extensionsReport - List all file extensions and provides total size per extension and list of largest entries per extension (cvd, path and size");
                    Console.WriteLine("-rootPathReport - List all root paths (up to 2 dirs deep) and provides total size per path and list of largest entries per path (cvd, path and size). Note that");
                    Console.WriteLine("the calculation is such that parent dir contains a sum of subdirs, e.g., c:\\users shows 22GB of unique file size which is the sum of all child dirs.");
                    Console.WriteLine("-summaryCvdReport - per cvd statistics");
                    Console.WriteLine("-summarySisReport - summary of SIS statistics, including size histogram");
                    Console.WriteLine("-minimumMeaningfulSize - followed by size in KB. data will be collected for files of at least this size.");
                    Console.WriteLine("Following are memory- and time-consuming options");
                    Console.WriteLine("-dumpManifests - optionally deserialize the manifests.");
                    Console.WriteLine("-dumpSis - optionally create full SIS report");
                }
                Console.WriteLine();
                // Ends the process with exit code -1, so no caller continues past PrintUsage.
                Environment.Exit(-1);
            }

            /// <summary>
            /// Runs after the empty-argument check and before option parsing, so command line flags
            /// override these values.
            /// </summary>
            private void SetDefaultOptionModifiers()
            {
                options[AdvancedOptions.ShowAdvancedOptions] = false;
                options[AdvancedOptions.CreatePerCvdReport] = false;
                // PrivacyMode, ExtensionsReport, RootPathReport, SummaryCvdReport and
                // SummarySisReport default to true, so the flags that set them to true change
                // nothing. Privacy mode can only be turned off, via -noPrivacyMode.
                options[AdvancedOptions.PrivacyMode] = true;
                options[AdvancedOptions.ExtensionsReport] = true;
                options[AdvancedOptions.HottestEntriesReport] = false;
                options[AdvancedOptions.LargestEntriesReport] = false;
                options[AdvancedOptions.LargestSavingsEntriesReport] = false;
                options[AdvancedOptions.RootPathReport] = true;
                options[AdvancedOptions.SummaryCvdReport] = true;
                options[AdvancedOptions.SummarySisReport] = true;
                options[AdvancedOptions.ThisVolumeOnly] = false;
                options[AdvancedOptions.DumpManifests] = false;
                options[AdvancedOptions.DumpSis] = false;
            }
            /// <summary>
            /// Consumes leading arguments that start with '-' and advances argsIdx past them, so
            /// the caller continues at the first positional argument. A storage root whose name
            /// begins with '-' would therefore be read as an option.
            /// </summary>
            private void ExtractAdvancedOptionModifiers(String[] args, ref int argsIdx)
            {
                while (argsIdx < args.Length && args[argsIdx][0] == '-')
                {
                    // Matching uses the lowercased argument, so option names are case-insensitive;
                    // for example, "-NoPrivacyMode" equals "-noprivacymode".
                    switch (args[argsIdx].ToLower())
                    {
                        case "-percvdreport":
                            options[AdvancedOptions.CreatePerCvdReport] = true;
                            break;
                        case "-noprivacymode":
                            options[AdvancedOptions.PrivacyMode] = false;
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
                        default:
                            // PrintUsage exits, so the increment below is never reached for an
                            // unknown option.
                            PrintUsage("Unknown option: " + args[argsIdx] + " See usage");
                            break;
                    }
                    ++argsIdx;
                }
            }
            /// <summary>
            /// Example: "-advanced D:\store D:\out 1-3,7" sets ShowAdvancedOptions and leaves idx
            /// at 1 with three arguments left. D:\store becomes storageRoot, D:\out becomes outDir,
            /// and "1-3,7" is parsed into the cvd filter.
            /// </summary>
            public ArgsParser(string[] args)
            {
                // With no arguments at all, usage is shown and the process exits before any
                // defaults are set.
                if (args.Length == 0)
                    UsageAndExit();
                SetDefaultOptionModifiers();

                int idx = 0;
                ExtractAdvancedOptionModifiers(args, ref idx);

                // Only two or three positional arguments are accepted. Anything else prints usage
                // and exits, which keeps the indexing below within bounds.
                int argsLeft = args.Length - idx;
                if (argsLeft != 2 && argsLeft != 3)
                {
                    PrintUsage(string.Format("\nWrong number of arguments, expected: 2-3, Got: {0}\n", argsLeft));
                }
                storageRoot = args[idx++];
                outDir = args[idx++];
                if (idx == args.Length)
                {
                    //No argument specifying the cvd range.
                    //All cvd's are included in the report.
                    cvdFilter = id => true;
                }
                else
                {
                    //handle cvd range option
                    var ranges = ParseMultiRange(args[idx]);
                    // Tests the id against every parsed range, bounds included. With "1-3,7" the
                    // ranges are [1,3] and [7,7], so ids 2 and 7 pass and 5 does not. A range
                    // written high-to-low, such as "9-5", matches no id.
                    cvdFilter = id => {
                                            foreach (var range in ranges)
                                                if (range.Min <= id && id <= range.Max)
                                                    return true;
                                            return false; 
                                     };
                }
            }
        }
        #endregion
    }
}
