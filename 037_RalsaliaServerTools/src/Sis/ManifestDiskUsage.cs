/*
 * Prints du-style size and file-count totals for the nodes of a manifest. Main reads the options
 * into static fields, loads the manifest from the native file system and runs ScanNode over each
 * volume. ScanNode recurses depth-first, summing file sizes and counts bottom-up, and prints each
 * node after its children, so deeper paths appear before their parents. PrintStats applies the
 * depth and threshold filters held in those static fields, and the human-readable form rounds
 * sizes up to a whole unit.
 */
using System;
using System.Linq;
using Ralsalia.Common.Manifest;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Exceptions;
using System.IO;

namespace Ralsalia.Server.Tools.Sis
{
    [PublicTool("Utilities", "Manifest file and size statistics, inspired by Unix du utility")]
    class ManifestDiskUsage
    {
        /// <summary>
        /// Option values shared by ParseOptions and PrintStats; the defaults impose no depth limit
        /// and zero size and count thresholds.
        /// </summary>
        private static int paramMaxDepth = Int32.MaxValue;
        private static long paramThresholdSize = 0;
        private static long paramThresholdCount = 0;
        private static bool paramHumanReadable = false;

        /// <summary>
        /// Running total for a subtree: summed byte size and number of files, where directories
        /// themselves add nothing to Count.
        /// </summary>
        private struct Stats
        {
            public long Size;
            public long Count;

            public static Stats Add(Stats s1, Stats s2)
            {
                Stats result = new Stats();
                result.Size = s1.Size + s2.Size;
                result.Count = s1.Count + s2.Count;
                return result;
            }
        }

        public const long KB = 1024;
        public const long MB = 1048576;
        public const long GB = 1073741824;
        public const long TB = 1099511627776;

        public const String ByteStr = "b";
        public const String KBStr = "K";
        public const String MBStr = "M";
        public const String GBStr = "G";
        public const String TBStr = "T";

        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: {0} [options] <manifest>", typeof(ManifestDiskUsage).Name);
                Console.WriteLine("Options: ");
                Console.WriteLine("  -depth <level>     Max directory depth for a scan (default: infinite)");
                Console.WriteLine("  -threshold <mb>    Omit directories less than theshold (default: no threshold)");
                Console.WriteLine("  -hr                Print sizes in human-readable format");                
                return;
            }

            try
            {
                // Returns the index of the first non-option argument, which is taken as the
                // manifest path.
                int argIdx = ParseOptions(args);

                String manifestPath = args[argIdx++];
                NativeFileSystem fileSystem = new NativeFileSystem(ToolsEntryPoint.ThreadPool);
                IManifest manifest = ManifestUtils.ReadManifest(fileSystem, manifestPath);
                
                foreach (ManifestNode volume in manifest.Volumes)
                {
                    Stats stats = ScanNode(volume, 0);
                    PrintStats(stats, volume.Path, 0);                
                }
            }
            catch (Exception ex)
            {
                if (ex.IsExceptionFatal())
                {
                    throw;
                }
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Consumes leading arguments that start with '-' after special-character fixing, and stops
        /// at the first that does not. Options that take a value advance the index past both the
        /// name and the value. -thresholdsize is given in megabytes and stored in bytes, so 5
        /// becomes 5242880. Names match case-insensitively, and any other dash argument throws.
        /// </summary>
        private static int ParseOptions(string[] args)
        {
            int i = 0;
            while (true)
            {
                String current = args[i];
                current = ToolsEntryPoint.FixScpecialCharacters(current);

                if (!current.StartsWith("-"))
                {
                    break;
                }

                switch (current.ToLower())
                {
                    case "-depth":
                        paramMaxDepth = int.Parse(args[++i]);
                        i++;
                        break;

                    case "-thresholdsize":
                        paramThresholdSize = long.Parse(args[++i]) * MB;
                        i++;
                        break;

                    case "-thresholdcount":
                        paramThresholdCount = long.Parse(args[++i]);
                        i++;
                        break;

                    case "-hr":
                        paramHumanReadable = true;
                        i++;
                        break;

                    default:
                        throw new ArgumentException("Unknown option " + current);
                }
            }
            return i;
        }

        private static Stats ScanNode(ManifestNode node, int depth)
        {
            Stats s = new Stats();
            // A file contributes its own size and a count of one; a directory's totals are the sum
            // of its entries' totals, so an empty directory reports zero for both.
            if (node.Type == EntryType.File)
            {
                FileEntry f = (FileEntry)node;
                s.Size += f.Size;
                s.Count += 1;
            }
            else
            {
                foreach (ManifestNode e in node.Entries)
                {
                    Stats ds = ScanNode(e, depth + 1);
                    s = Stats.Add(s, ds);
                }
            }
            // Printing happens after the children are summed, so each line covers the whole
            // subtree.
            PrintStats(s, node.Path, depth);
            return s;
        }

        private static void PrintStats(Stats stats, string path, int depth)
        {
            // A node is skipped if it lies deeper than the depth limit or falls below either
            // threshold. With -depth 1, nodes at depth 2 are not printed, but their totals still
            // count toward their parents.
            if ((depth > paramMaxDepth) ||
                (stats.Size < paramThresholdSize) ||
                (stats.Count < paramThresholdCount))
            {
                return;
            }
            
            string size;
            if (paramHumanReadable)
            {
                size = GetHumanReadableSize(stats.Size);
            } else
            {
                size = String.Format("{0,-12}", stats.Size);               
            }

            Console.WriteLine("{0} ({1} files)\t{2}", size, stats.Count, path);
        }

        /// <summary>
        /// Picks the largest unit the size exceeds ten times over, so a value stays in the smaller
        /// unit until it passes ten of the next. For example, 15,000,000 bytes is above 10 MB
        /// (10,485,760) but below 10 GB, so it is shown in megabytes.
        /// </summary>
        private static String GetHumanReadableSize(long size)
        {
            string result;
            if (size > TB*10)
            {
                result = GetReadableSizeInt(size, TB, TBStr);
            }
            else if (size > GB*10)
            {
                result = GetReadableSizeInt(size, GB, GBStr);
            }
            else if (size > MB*10)
            {
                result = GetReadableSizeInt(size, MB, MBStr);
            }
            else if (size > KB*10)
            {
                result = GetReadableSizeInt(size, KB, KBStr);
            }
            else
            {
                result = GetReadableSizeInt(size, 1, ByteStr);
            }
            return result;
        }

        public static String GetReadableSizeInt(long size, long unitSize, String suffix)
        {
            // Division rounds up on any remainder: 15,000,000 / 1,048,576 is 14 with a remainder,
            // so the result is 15M, left-aligned in a 12-character column.
            long val = size / unitSize;
            if ((size % unitSize) != 0)
            {
                val++;
            }
            String result = String.Format("{0}{1}", val, suffix);
            return String.Format("{0,-12}", result);
        }
    }
}
