/*
 * Reads a binary reference-count log, groups its entries by signature, and prints the number of
 * updates, distinct signatures, popular signatures and signatures whose accumulated value is
 * negative. Static fields carry the state through the run: ParseOptions sets the threshold, report
 * mode and input path, ProcessLog fills the shared dictionary, and PrintStats reads it. Main must
 * therefore call them in that order.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Tools.Common;
using Ralsalia.Server.Common.FileSystem;

namespace Ralsalia.Server.Tools.Analysis
{
    [DevTool("Analysis", "Summary and quick analysis for SIS transaction logs")]
    public class RefCountLogAnalyzer
    {
        /// <summary>
        /// Per-signature accumulator: TotalUpdates counts entries, TotalValue sums their CurrentOp,
        /// and Log holds each CurrentOp followed by a space.
        /// </summary>
        private class RefCntUpdates
        {
            public int TotalUpdates;
            public int TotalValue;
            public string Log = "";
        }

        public const int PopularityThreshold = 5;

        private static int popularityThreshold = PopularityThreshold;
        private static bool extendedReport;
        private static string infile;
        private static readonly IDictionary<Signature, RefCntUpdates> log = new Dictionary<Signature, RefCntUpdates>();
        private static readonly NativeFileSystem fileSystem = new NativeFileSystem(ToolsEntryPoint.ThreadPool);

        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: {0} [options] <infile>", typeof(RefCountLogAnalyzer).Name);
                Console.WriteLine("Options:");
                Console.WriteLine(" -extended\t\t\tInclude dump of popular entries");
                Console.WriteLine(" -threshold [num]\tTreat entries with # of updates > num as popular");
                return;
            }

            ParseOptions(args);
            // FileShare.ReadWrite allows reading a log that another process still holds open.
            using (IFileStream fileStream = fileSystem.OpenFile(new FileProperties { path = infile}, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
            {
                ProcessLog(fileStream);
            }

            PrintStats();
        }

        private static void ParseOptions(string[] args)
        {
            int i = 0;
            // Options run until the first argument not starting with '-', which becomes the input
            // path. -threshold consumes the following argument as its number.
            while (args[i].StartsWith("-"))
            {
                switch (args[i])
                {
                    case "-extended":
                        extendedReport = true;
                        break;
                    case "-threshold":
                        popularityThreshold = int.Parse(args[++i]);
                        break;
                    default:
                        Console.WriteLine("Unknown option: {0}", args[i]);
                        break;
                }
                i++;
            }

            infile = args[i];
        }

        private static void PrintStats()
        {
            int totalUpdates = 0;
            int deleteCandidates = 0;
            var popular = new Dictionary<Signature, RefCntUpdates>();
            foreach (KeyValuePair<Signature, RefCntUpdates> entry in log)
            {
                totalUpdates += entry.Value.TotalUpdates;
                // Popularity is inclusive: with the default threshold 5, a signature updated
                // exactly five times is listed.
                if (entry.Value.TotalUpdates >= popularityThreshold)
                {
                    popular[entry.Key] = entry.Value;
                }
                // A negative sum counts as a delete candidate; for example ops 1, -1, -1 give -1.
                if (entry.Value.TotalValue < 0)
                {
                    deleteCandidates++;
                }
            }

            Console.WriteLine("Total updates: {0}", totalUpdates);
            Console.WriteLine("Total disctinct entries: {0}", log.Count);
            Console.WriteLine("Popular entries: {0}", popular.Count);
            Console.WriteLine("Delete candidates: {0}", deleteCandidates);

            if (extendedReport)
            {
                Console.WriteLine("\nPopular entries list:");
                foreach (KeyValuePair<Signature, RefCntUpdates> entry in popular)
                {
                    Console.WriteLine("  {0} \tupdates: {1}, accumulated: {2}, log: {3}", entry.Key, entry.Value.TotalUpdates, entry.Value.TotalValue, entry.Value.Log);
                }
            }
        }

        private static void ProcessLog(IFileStream fs)
        {
            // This local named log hides the static dictionary, which is why the loop below
            // qualifies it with the class name.
            var log = new Ralsalia.Common.FileSystem.BufferedFileStream(fs);
            // The first 16 bytes are skipped before entries are parsed, and ParseFromStream
            // returning null ends the loop.
            log.Seek(16L);

            RefCountLogEntry entry;
            while ((entry = RefCountLogEntry.ParseFromStream(log)) != null)
            {
                if (!RefCountLogAnalyzer.log.ContainsKey(entry.Signature))
                {
                    RefCountLogAnalyzer.log[entry.Signature] = new RefCntUpdates();
                }

                // Ops 1, 1, -1 for one signature leave TotalValue 1, TotalUpdates 3 and Log "1 1
                // -1 ".
                RefCountLogAnalyzer.log[entry.Signature].TotalValue += entry.CurrentOp;
                RefCountLogAnalyzer.log[entry.Signature].TotalUpdates++;
                RefCountLogAnalyzer.log[entry.Signature].Log += entry.CurrentOp + " ";
            }
        }
    }
}
