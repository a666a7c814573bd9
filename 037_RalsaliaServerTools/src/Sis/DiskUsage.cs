/*
 * Prints the total size of each directory under a root, in the manner of du. ParseOptions sets
 * static parameters that PrintSize reads later. ScanDir then recurses, summing file sizes and
 * returning each subtree total to its parent. Each directory is printed after its children, so
 * deeper paths appear before their parents and the root comes last.
 */
using System;

using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Server.Tools.Common;

namespace Ralsalia.Server.Tools.Sis
{
    [PublicTool("Utilities", "Simple version of Unix du utility")]
    class DiskUsage : SisBase
    {
        public const long KB = 1024;
        public const long MB = 1048576;
        public const long GB = KB * KB * KB;
        public const long TB = KB * GB;

        public const string ByteStr = "b";
        public const string KBStr = "K";
        public const string MBStr = "M";
        public const string GBStr = "G";
        public const string TBStr = "T";

        private static int paramMaxDepth = int.MaxValue;
        private static long paramThreshold = 0;
        private static bool paramHumanReadable = false;

        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: {0} [options] <root>", typeof(DiskUsage).Name);
                Console.WriteLine("Options: ");
                Console.WriteLine("  -depth <level>     Max directory depth for a scan (default: infinite)");
                Console.WriteLine("  -threshold <mb>    Omit directories less than theshold (default: no threshold)");
                Console.WriteLine("  -hr                Print sizes in human-readable format");
                return;
            }

            try
            {
                int arg_index = ParseOptions(args);
                string path = args[arg_index++];
                IFileSystem fs = new NativeFileSystem(ToolsEntryPoint.ThreadPool);
                ScanDir(fs, path, 0);
            }
            catch (Exception ex)
            {
                if (ExceptionUtils.IsExceptionFatal(ex))
                    throw;
                Console.WriteLine(ex);
            }
        }

        private static int ParseOptions(string[] args)
        {
            int arg_index = 0;
            string arg = "";

            // Leading arguments starting with '-' are options, and each case advances arg_index
            // past the option and its value, so the returned index points at the root path.
            while ((arg = ToolsEntryPoint.FixScpecialCharacters(args[arg_index])).StartsWith("-"))
            {
                switch (arg)
                {
                    case "-depth":
                        paramMaxDepth = int.Parse(args[++arg_index]);
                        arg_index++;
                        break;

                    case "-threshold":
                        // The threshold is given in MB and stored in bytes, so -threshold 5
                        // becomes 5,242,880.
                        paramThreshold = long.Parse(args[++arg_index]) * MB;
                        arg_index++;
                        break;

                    case "-hr":
                        paramHumanReadable = true;
                        arg_index++;
                        break;

                    default:
                        throw new ArgumentException("Unknown option " + arg);
                }
            }

            return arg_index;
        }

        private static long ScanDir(IReadOnlyFileSystem fileSystem, string path, int depth)
        {
            long dir_size = 0;

            foreach (FileEntryInfo entry in fileSystem.EnumerateDirectoryContents(path))
            {
                if (entry.IsDir)
                {
                    // The subtree total is added even when that level is too deep to print, so
                    // parent sizes always include all nested files.
                    dir_size += ScanDir(fileSystem, StringUtils.ConcatPath(path, entry.Name), depth + 1);
                    continue;
                }
                dir_size += entry.Size.Value;
            }

            PrintSize(dir_size, path, depth);
            return dir_size;
        }

        private static void PrintSize(long size, string path, int depth)
        {
            // Depth counts from 0 at the root, so -depth 0 prints only the root, and the threshold
            // is compared against the whole subtree total.
            if (depth > paramMaxDepth || size < paramThreshold)
                return;

            string size_str = paramHumanReadable ? GetHumanReadableSize(size) : String.Format("{0,-12}", size);
            Console.WriteLine("{0}\t{1}", size_str, path);
        }

        private static string GetHumanReadableSize(long size)
        {
            // Picks the largest unit for which the size exceeds ten units: 15,000,000 bytes is
            // above 10 MB (10,485,760) but not above 10 GB, so it shows in MB. Exactly 10 MB is
            // not above, so it falls to KB as 10240K.
            if (size > 10 * TB)
            {
                return GetReadableSizeInt(size, TB, TBStr);
            }
            else if (size > 10 * GB)
            {
                return GetReadableSizeInt(size, GB, GBStr);
            }
            else if (size > 10 * MB)
            {
                return GetReadableSizeInt(size, MB, MBStr);
            }
            else if (size > 10 * KB)
            {
                return GetReadableSizeInt(size, KB, KBStr);
            }
            else
            {
                return GetReadableSizeInt(size, 1, ByteStr);
            }
        }

        public static string GetReadableSizeInt(long size, long unitSize, string suffix)
        {
            // Rounds up to a whole unit: 15,000,000 / 1,048,576 leaves a remainder, so 14 becomes
            // 15M, and the result is left-aligned in 12 columns like the raw byte form.
            long integer = size/unitSize;
            if ((size%unitSize) != 0) 
                integer++;
            string str = string.Format("{0}{1}", integer, suffix);
            return String.Format("{0,-12}", str);
        }
    }
}
