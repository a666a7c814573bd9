/*
 * Command-line tool that reads a binary manifest file and writes one line per file entry that lies
 * under a fixed set of directory prefixes and has a non-empty data signature. Each line holds the
 * lowercased path and the signature, joined by a colon. Entries of any other type, paths outside
 * the prefixes and empty signatures are skipped.
 */
using System;
using System.Linq;
using System.IO;
using System.Text;
using Ralsalia.Common.Manifest;

namespace Ralsalia.Server.Tools.ManifestConversion
{
    public class ExtractDataSignaturesFromManifest
    {
        /// <summary>
        /// A 4 MiB buffer, used for both the input stream and the output writer.
        /// </summary>
        private const int BufferSize = 4 * 1024 * 1024;

        /// <summary>
        /// Path prefixes tested by IsInInterestingDir; that test ignores case, so lowercasing them
        /// here does not change which paths match.
        /// </summary>
        private static readonly string[] interestingDirs = new[]
        {
            @"c:\Program Files\".ToLower(),
            @"c:\Program Files (x86)\".ToLower(),
            @"c:\Windows\".ToLower(), 
            @"c:\USMT".ToLower()
        };

        public static void Main(string[] args)
        {
            // With fewer than two arguments only usage is printed and no file is opened.
            if (args.Length < 2)
            {
                PrintUsage();
                return;
            }

            string inputManifestPath = args[0];
            string outputResultPath = args[1];

            // The input is opened read-only for sequential reading; the writer uses UTF-8 and
            // append set to false, so an existing result file is overwritten.
            using (var inputManifestStream = new FileStream(inputManifestPath, FileMode.Open, FileAccess.Read, FileShare.Read,
                                                            BufferSize, FileOptions.SequentialScan))
            using (var resultWriter = new StreamWriter(outputResultPath, false, Encoding.UTF8, BufferSize))
            {
                var manifestReader = new BinaryManifestReader();
                IManifest manifest = manifestReader.Read(inputManifestStream);

                foreach (ManifestNode iterNode in manifest)
                {
                    // Non-file entries are skipped before the cast below, so the cast to FileEntry
                    // only sees File entries.
                    if (iterNode.Type != EntryType.File)
                        continue;

                    if (!IsInInterestingDir(iterNode.Path))
                        continue;

                    var fileEntry = (FileEntry)iterNode;

                    if (fileEntry.DataSignature.IsEmpty)
                        continue;

                    // A file at C:\Windows\X.dll yields c:\windows\x.dll, a colon, then the
                    // signature in its string form.
                    var outputLine = string.Format("{0}:{1}", 
                        ((ManifestNode)fileEntry).Path.ToLower(), 
                        fileEntry.DataSignature);

                    resultWriter.WriteLine(outputLine);
                }
            }
        }

        private static bool IsInInterestingDir(string path)
        {
            // Case-insensitive prefix match: c:\WINDOWS\system32\a.dll matches c:\windows\.
            return interestingDirs.Any(dir => path.StartsWith(dir, StringComparison.OrdinalIgnoreCase));
        }

        private static void PrintUsage()
        {
            Console.WriteLine("Usage: {0} <InputManifest> <OutputResult>", typeof(ExtractDataSignaturesFromManifest).Name);
            Console.WriteLine("  InputManifest: A path to a manifest");
            Console.WriteLine("  OutputResult:  A path to the output result");
        }
    }
}
