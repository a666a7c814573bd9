/*
 * Converts a binary manifest to XML by reading it with BinaryManifestReader and writing it with
 * XmlManifestWriter. Both files are opened as buffered streams for sequential access. When only an
 * input path is given, output is written to a temporary name and then renamed to the final .xml
 * name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ralsalia.Common.Manifest;

namespace Ralsalia.Server.Tools.ManifestConversion
{
    public class ConvertManifest
    {
        /// <summary>
        /// This 4 MiB buffer size is used for both the input and output FileStreams.
        /// </summary>
        private const int BufferSize = 4 * 1024 * 1024;

        public static void Main(String[] args)
        {
            // With no arguments, the program prints usage and returns normally without reading any
            // file.
            if (args.Length < 1)
            {
                PrintUsage();
                return;
            }

            var inFileName = args[0];
            string outFileName;
            if (args.Length < 2)
            {
                outFileName = GetOutFileName(inFileName);
            }
            else
            {
                outFileName = args[1];
            }

            // FileMode.Create truncates any existing output file. Both streams are disposed at the
            // end of this using block, before the rename below touches the output file.
            using (var inFile = new FileStream(inFileName, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan))
            using (var outFile = new FileStream(outFileName, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, FileOptions.SequentialScan))
            {
                var reader = new BinaryManifestReader();
                var man = reader.Read(inFile);

                var writer = new XmlManifestWriter();
                writer.Write(man, outFile);
            }
            // With no output argument, output first goes to "<input>.tmp" and is then renamed. A
            // .xml or .man suffix is swapped for .xml, e.g. "a.man" becomes "a.xml" and "a"
            // becomes "a.xml". An existing target is replaced, which includes an
            // input that already ended in .xml.
            if (args.Length < 2)
            {
                // in-place conversion occurred
                string origFileName;
                if (inFileName.EndsWith(".xml", StringComparison.CurrentCultureIgnoreCase) ||
                    inFileName.EndsWith(".man", StringComparison.CurrentCultureIgnoreCase))
                {
                    // Removes the four-character ".xml" or ".man" suffix, whichever matched.
                    origFileName = inFileName.Remove(inFileName.Length - 4);
                }
                else
                {
                    origFileName = inFileName;
                }
                var finalFileName = origFileName + ".xml";
                // File.Delete does not throw when the file is absent, so a first-time conversion
                // still reaches the move.
                File.Delete(finalFileName);
                File.Move(outFileName, finalFileName);
            }
        }

        private static string GetOutFileName(String inFileName)
        {
            // Appending ".tmp" keeps the output separate from the input while the input stream is
            // still open.
            return inFileName + ".tmp";
        }

        private static void PrintUsage()
        {
            Console.WriteLine("Usage: {0} <inputManifest> [outputManifest]", typeof(ConvertManifest).Name);
            Console.WriteLine("  inputManifest: A path to a manifest of binary or XML format.");
            Console.WriteLine("  outputManifest: A path to a manifest which will created of the other format. If not given; inputManifest.xml or inputManifest.man");
        }
    }
}
