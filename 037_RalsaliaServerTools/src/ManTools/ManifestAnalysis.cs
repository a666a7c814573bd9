/*
 * Reads a manifest straight from a path or, with -cvd, through a dedup file system mounted at the
 * store root found for that path. It then walks every node with TextVisitor, which writes a header
 * row and then one comma-separated row per entry. While walking, TextVisitor adds up the entry
 * count, file count and total file size in a ManifestStatistics. Main prints the rows to the
 * console, while ConvertManifestFile writes them to a file and returns the statistics.
 * ParseOptions must run before the rest of Main, because it sets the static inputFile and isCvd
 * fields that Main reads.
 */
using System;
using System.Linq;
using System.Text;
using Ralsalia.Common.Manifest;
using System.Runtime.InteropServices.ComTypes;
using System.IO;

namespace Ralsalia.Server.Tools.ManTools
{
    /// <summary>
    /// ToString reports TotalSize in decimal megabytes, so 2,500,000 bytes prints as 2.5MB.
    /// </summary>
    public class ManifestStatistics
    {
        public ManifestStatistics()
        {
            FileCount = 0;
            TotalSize = 0;
            EntriesCount = 0;
        }

        public long EntriesCount { get; set; }
        public int FileCount { get; set; }
        public long TotalSize { get; set; }

        public override string ToString()
        {
            return string.Format("EntriesCount: {0}, FileCount: {1}, TotalSize: {2:F1}MB", EntriesCount,
                FileCount, TotalSize / (1000.0 * 1000));
        }
    }

    public class ManifestAnalysis
    {
        /// <summary>
        /// Static fields that ParseOptions sets and Main reads once per run.
        /// </summary>
        static string inputFile;
        static bool isCvd = false;

        /// <summary>
        /// Print our arguments syntax.
        /// </summary>
        static void Usage()
        {
            System.Console.WriteLine("Syntax: ManifestAnalysis [options] <manifest file>");
            System.Console.WriteLine("Options:");
            System.Console.WriteLine("-cvd - manifest file is located at cvd store");
            // Environment.Exit ends the process, so no code after a Usage() call runs.
            System.Environment.Exit(1);
        }

        /// <summary>
        /// Parse our arguments.
        /// </summary>
        static void ParseOptions(string[] args)
        {
            int i = 0;
            // Options must come before the file name, because scanning stops at the first argument
            // that does not start with "-". Unknown options are reported and skipped, not treated
            // as fatal.
            while (i < args.Length && args[i].StartsWith("-"))
            {
                switch (args[i].ToLower())
                {
                    case "-cvd":
                        isCvd = true;
                        break;
                    default:
                        System.Console.WriteLine("Unknown option: {0}", args[i]);
                        break;
                }
                i++;
            }
            // Exactly one argument must remain after the options. For example, "-cvd a.man" leaves
            // i at 1 with a length of 2, so one argument remains.
            if (args.Length - i != 1)
            {
                System.Console.WriteLine("Missing file name.\n");
                Usage();
            }

            inputFile = args[i];
        }

        public static void Main(string[] args)
        {
            ParseOptions(args);

            if (inputFile == null)
            {
                System.Console.WriteLine("Missing <manifest file> parameter, see usage");
                Usage();
            }
            
            IManifest man;
            if (!isCvd)
            {
                man = ManifestUtils.ReadManifest(inputFile);
            }
            else
            {
                var fs = new Ralsalia.Common.FileSystem.NativeFileSystem(Ralsalia.Server.Tools.ToolsEntryPoint.ThreadPool);
                
                // A null root means no store root was found for the path, so Main returns without
                // writing anything.
                var root = Ralsalia.Server.Tools.Sis.SisUtils.FindSisRoot(fs, inputFile);
                if (root == null)
                {
                    System.Console.WriteLine("Failed locating EvteTo Mirage root at: " + inputFile);
                    return;
                }

                var sisPath = Ralsalia.Server.Tools.Sis.SisUtils.ExtractInSisPath(inputFile, root);
                var mfs = new Ralsalia.Common.FileSystem.MountedFileSystem(fs, root);
                // The manifest is read through a dedup file system layered over a file system
                // mounted at the root, using the environment's default volume. The cast throws
                // InvalidCastException if CommonEnvironment is not a
                // DatabaseBasedCommonEnvironment.
                var dedupeFsContext = Ralsalia.Server.Tools.Common.VolumeMountingUtils.CreateDedupFileSystemContext(mfs,
                    (((Ralsalia.Server.Common.Environments.DatabaseBasedCommonEnvironment)(Ralsalia.Server.Tools.ToolsEntryPoint.CommonEnvironment))).DefaultVolume);
                var dedupeFs = new Ralsalia.Server.Common.FileSystem.DedupFileSystem(dedupeFsContext);
                man = ManifestUtils.ReadManifest(dedupeFs, sisPath);

            }

            var tv = new TextVisitor();
            tv.WriteHeader();
            // The cast throws InvalidCastException if the manifest does not implement
            // IStreamingManifest. tv.Visit is passed as the per-node callback.
            ManifestOperations.VisitManifest((IStreamingManifest)man, tv.Visit);
        }

        public static ManifestStatistics ConvertManifestFile(string inFile, string outFile)
        {
            // The using block disposes the StreamWriter when the method returns, which flushes all
            // rows to outFile.
            using (var sw = new StreamWriter(outFile))
            {
                IManifest man = ManifestUtils.ReadManifest(inFile);
                TextVisitor tv = new TextVisitor(sw);
                tv.WriteHeader();
                ManifestOperations.VisitManifest((IStreamingManifest)man, tv.Visit);
                return tv.Statistics;
            }
        }

        public sealed class TextVisitor
        {
            TextWriter writer;
            public ManifestStatistics Statistics { get; set; }

            public TextVisitor()
                : this(Console.Out)
            {
            }

            public TextVisitor(TextWriter tw)
            {
                this.writer = tw;
                this.Statistics = new ManifestStatistics();
            }

            public void WriteHeader()
            {
                // The column order here must match the field order that Visit passes to WriteLine.
                WriteLine(new string[]{
                    "Type",
                    "Path",
                    "Name",
                    "Ext",
                    "OP",
                    "Size",
                    "CreateTime",
                    "ModifyTime",
                    "ShortName",
                    "Content",
                    "Attr",
                    "Signature",
                    "Metadata",
                    "InBI"
                });

            }

            private void WriteLine(params String[] args)
            {
                var sb = new StringBuilder();
                for (int i = 0; i < args.Length; ++i)
                {
                    // Commas inside a value become semicolons so they cannot split a column, and
                    // every field, including the last, is followed by ", ". For example,
                    // {"a,b","c"} is written as "a;b, c, ".
                    sb.Append(args[i].Replace(',', ';')).Append(',').Append(' ');
                }
                writer.WriteLine(sb);
            }

            public static string ft2string(FILETIME ft)
            {
                // FILETIME holds the 64-bit tick count as two signed 32-bit halves. Casting the
                // low half to uint stops sign extension, so high 1 and low -1 combine to
                // 0x1FFFFFFFF. FromFileTime converts the value to local time, and ToString formats
                // it in the current culture.
                long longft = ((long)ft.dwHighDateTime << 32) + (uint)ft.dwLowDateTime;
                return DateTime.FromFileTime(longft).ToString();
            }


            public void Visit(ManifestNode node)
            {
                // Size and signature stay empty for entries that are not files. Only files add to
                // FileCount and TotalSize, while every node adds to EntriesCount.
                string length = "";
                string signature = "";
                if (node.Type == EntryType.File)
                {
                    FileEntry file = node as FileEntry;
                    length = string.Format("{0}", file.Size);
                    var v = file.DataSignature;
                    signature = v.ToString();
                    Statistics.FileCount += 1;
                    Statistics.TotalSize += file.Size;
                }
                Statistics.EntriesCount += 1;

                String ext = "";
                // The extension is the text after the last dot. "a.tar.gz" gives "gz", while
                // "readme" and "file." both give an empty string.
                if (node.Name.LastIndexOf('.') != -1)
                {
                    ext = node.Name.Substring(node.Name.LastIndexOf('.') + 1);
                }
                WriteLine(new String[]{
                    node.Type.ToString(),
                    node.Path,
                    node.Name,
                    ext,
                    node.Operation.ToString(),
                    length,
                    ft2string(node.CreateTime),
                    ft2string(node.ModifyTime),
                    node.ShortName,
                    node.Content.ToString(),
                    node.Attributes.ToString().Replace(',', ';'),
                    signature,
                    node.MetaSignature.ToString(),
                    node.InBi.ToString()
                });
            }
        }

   }
}
