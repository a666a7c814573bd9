/*
 * Walks each volume found under a storage root and, for each CVD directory on it, counts the
 * subdirectories of its Machine folder. It prints one CSV line per CVD, followed by totals.
 * ArgsParser reads an optional -DirSize flag, the storage root and an optional CVD id range list
 * that becomes cvdFilter, and Main skips CVDs whose numeric directory name fails that filter. A
 * subdirectory named 'tmp' counts as a temp layer and the rest as layers; a layer holding a
 * '.archive' subdirectory counts as archived, and the others as pending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Tools.Common;
using Ralsalia.Server.Tools.Reports;
using Ralsalia.Server.Tools.Sis;

namespace Ralsalia.Server.Tools.Sis
{
    [DevTool("Analysis", "Count CVD layers (snapshots) and print output to the table")]
    public class CountSisLayers
    {
        /// <summary>
        /// After construction cvdFilter is never null; it accepts every id when no range is given.
        /// </summary>
        public class ArgsParser : ArgsParserBase
        {
            public string storageRoot;
            public Predicate<int> cvdFilter;
            public bool provideDirSize;

            /// <summary>
            /// Prints the optional error and the usage to standard output, then ends the process
            /// with exit code -1.
            /// </summary>
            public sealed override void UsageAndExit(string error)
            {
                if (error != null)
                {
                    Console.WriteLine(error + "\n");
                }
                Console.WriteLine("Usage: {0} [Options] <VMware Mirage storage root path> [cvdRange]",
                    typeof (CountSisLayers).Name);
                Console.WriteLine("This utility count VMware Mirage storage layers for cvds.");
                Console.WriteLine("<VMware Mirage storage root path> - path to a storage root");
                Console.WriteLine(
                    "<cvd range> - [optional] specify which cvd id's should be included in the report. Use either a single cvd number or range, in the format 'firstCvd-lastCvd[,first-last]' [default - all cvd's]");
                Console.WriteLine("Options:");
                Console.WriteLine("-DirSize - scan layer directory and provide aggregate size [default - no scan]");
                Environment.Exit(-1);
            }

            public static string ArrayToString(object[] args, string delimiter)
            {
                string res = "";
                foreach (object arg in args)
                {
                    res += arg.ToString() + delimiter;
                }
                return res;
            }

            /// <summary>
            /// Names compare case-insensitively after FixScpecialCharacters; returns the index just
            /// past the flag.
            /// </summary>
            public int AcceptArg(string[] args, int argIdx)
            {
                switch (ToolsEntryPoint.FixScpecialCharacters(args[argIdx].ToLower()))
                {
                    case "-dirsize":
                        provideDirSize = true;
                        break;
                    case "-h":
                    case "-help":
                    case "-?":
                    case "/?":
                        UsageAndExit();
                        break;
                    default:
                        throw new ApplicationException(string.Format("Unknown option: {0}", args[argIdx]));
                }
                argIdx++;
                return argIdx;
            }

            /// <summary>
            /// Options come first, then the storage root, then an optional range argument; an
            /// option error prints its message and exits.
            /// </summary>
            public ArgsParser(string[] args) {
                // parse options
                int argIdx = 0;
                for (
                    ;
                    argIdx < args.Length && ToolsEntryPoint.FixScpecialCharacters(args[argIdx]).StartsWith("-");
                    ) {
                    try {
                        argIdx = AcceptArg(args, argIdx);
                    } catch (Exception e) {
                        UsageAndExit(string.Format("Error: {0}", e.Message));
                    }
                }

                // No argument is left after the options.
                if (argIdx > args.Length - 1)
                {
                    UsageAndExit("Missing StorageRoot argument");
                }

                storageRoot = args[argIdx++];
                if (argIdx == args.Length)
                {
                    // Include all CVD's
                    cvdFilter = (id =>
                    {
                        return true;
                    });
                    return;
                }

                // An id passes when it lies inside any range, bounds inclusive: with ranges 1–5
                // and 9–9, ids 5 and 9 pass and 7 does not.
                Range[] ranges = ParseMultiRange(args[argIdx]);
                cvdFilter = (id =>
                {
                    foreach (Range range in ranges)
                    {
                        if (range.Min <= id && id <= range.Max)
                        {
                            return true;
                        }
                    }
                    return false;
                });
            }
        }

        /// <summary>
        /// The column header is printed before any volume is scanned, and the totals after every
        /// volume is done.
        /// </summary>
        public static void Main(string[] args) {
            ArgsParser parsedArgs = new ArgsParser(args);

            var fileSystem = new NativeFileSystem(ToolsEntryPoint.ThreadPool);
            ICollection<Volume> volumes = VolumeMountingUtils.GetVolumes(fileSystem, parsedArgs.storageRoot);
            int totalLayerCount = 0;
            int totalArchivedLayerCount = 0;
            int totalTempLayerCount = 0;
            int totalNumOfVolumes = 0;
            int totalNumOfCvds = 0;
            Console.WriteLine("Path, LayerCount, ArchiveLayerCount, PendingLayerCount, TempLayerCount");
            foreach (Volume volume in volumes) { 
                totalNumOfVolumes ++;
                string cvdsDirPath = Path.Combine(volume.Path, @"CVD\");
                new MountedFileSystem(new NativeFileSystem(ToolsEntryPoint.ThreadPool), volume.Path);
                DirectoryInfo dirInfoOfcvds = new DirectoryInfo(cvdsDirPath);
                foreach (DirectoryInfo dir in dirInfoOfcvds.GetDirectories())
                {
                    // Counted before the filter, so TotalCvds includes CVDs outside the requested
                    // range.
                    totalNumOfCvds++;
                    // A non-numeric directory name makes long.Parse throw and ends the run; the
                    // filter takes the id cast to int.
                    long cvdId = long.Parse(dir.Name);
                    if (parsedArgs.cvdFilter != null && !parsedArgs.cvdFilter((int)cvdId))
                    {
                        // cvd is out of the wanted range
                        continue;
                    }
                    string cvdPath = Path.Combine(cvdsDirPath, dir.Name);
                    string machineLayersDir = cvdPath + @"\Machine";
                    // GetDirectories throws if the CVD has no Machine folder.
                    DirectoryInfo[] layers = new DirectoryInfo(machineLayersDir).GetDirectories();
                    int layerCount = layers.Where(dir1 => !dir1.Name.Equals("tmp")).Count();
                    int tempLayers = layers.Where(dir2 => dir2.Name.Equals("tmp")).Count();
                    int archiveLayers = 0;
                    foreach (DirectoryInfo layer in layers)
                    {
                        if (layer.Name.Equals("tmp")) { 
                            continue; // this is temp folder
                        }
                        string archiveLayerPath = Path.Combine(layer.FullName, ".archive");
                        // A layer counts as archived only by the presence of this subdirectory,
                        // whatever it holds.
                        if (Directory.Exists(archiveLayerPath))
                        {
                            archiveLayers++;
                        }
                    }
                    // Pending is layers minus archived: 7 layers with 3 archived print 4.
                    Console.WriteLine("{0}, {1}, {2}, {3}, {4}", dir.FullName, layerCount, archiveLayers, layerCount-archiveLayers, tempLayers);
                    totalLayerCount += layerCount;
                    totalArchivedLayerCount += archiveLayers;
                    totalTempLayerCount += tempLayers;
                } 

            }
            Console.WriteLine("\n\n");
            Console.WriteLine("TotalVolumes: {0}", totalNumOfVolumes);
            Console.WriteLine("TotalCvds: {0}", totalNumOfCvds);
            Console.WriteLine("TotalLayers: {0}", totalLayerCount);
            Console.WriteLine("TotalArchiveLayers: {0}", totalArchivedLayerCount);
            Console.WriteLine("TotalPendingLayers: {0}", totalLayerCount - totalArchivedLayerCount);
            Console.WriteLine("TotalTempLayers: {0}", totalTempLayerCount);
        }
    }
}
