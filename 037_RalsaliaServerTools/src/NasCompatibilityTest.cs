/*
 * Command-line tool that checks a storage path by constructing VolumeCompatibility with it. Main
 * reads leading dash options into static flags, takes the first non-option argument as the path
 * and passes both flags on. It does nothing further with the object. The public logging helpers
 * read the same static verbose flag, so their output follows the options parsed in this run.
 */
using System;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Management.Server.Services;

namespace Ralsalia.Server.Tools
{
    [PublicTool]
    public class NasCompatibilityTest
    {
        // Configurable tool flags
        private static bool verbose = false;
        /// <summary>
        /// Defaults to true. Only -noCleanup clears it.
        /// </summary>
        private static bool cleanup = true;

        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                PrintUsage();
                return;
            }

            // Gets the index of the first argument not starting with "-". For ["-verbose",
            // "\\\\srv\\share"] that is 1. If every argument is an option, usage is printed
            // instead.
            int argStart = ParseOptions(args);
            if (argStart >= args.Length)
            {
                PrintUsage();
                return;
            }

            // Any arguments after the path are ignored.
            string destPath = args[argStart];

            new VolumeCompatibility(0, destPath, Console.Out, ToolsEntryPoint.ThreadPool, verbose, cleanup);
        }

        private static void PrintUsage()
        {
            Console.WriteLine("");
            Console.WriteLine("NAS compatibility test is a tool to check if remote storage is suitable for EvteTo Mirage storage operations.");
            Console.WriteLine("Usage: {0} [options] <path>", typeof(NasCompatibilityTest).Name);
            Console.WriteLine("       <path> - path to remote CIFS storage as it will be used by Mirage (e.g. \\\\server\\share\\workdir)");
            Console.WriteLine("       -verbose - option to enable verbose logging during the test");
            Console.WriteLine("       -noCleanup - option to skip working directory cleanup at the end of the test");
            Console.WriteLine();
            Console.WriteLine("Reading the results:");
            Console.WriteLine("Successful tests will be marked with [OK] status.");
            Console.WriteLine("Failed tests will have the failure severity, short explanation of the failure, and its impact:");
            Console.WriteLine("  [WARN]    Name variations: dir with leading space");
            Console.WriteLine("            ERROR: The system cannot find the path specified(3)");
            Console.WriteLine("            IMPACT: Files with specific names will not be protected");
            Console.WriteLine("The tool produces summary that estimates if storage is suitable for Mirage operations:");
            Console.WriteLine("  Summary: WARNINGS (FATAL: 0, ERROR: 0, WARN: 7, OK: 38)");
            Console.WriteLine("  Recommendation: The storage is suitable for Mirage operations, limitations may apply");
            Console.WriteLine("");
        }
        
        private static int ParseOptions(string[] args)
        {
            int idx = 0;

            // Parsing stops at the first argument without a dash, so options placed after the path
            // are never read. Matching ignores case. An unknown option is printed and parsing
            // continues.
            for (; idx < args.Length && args[idx].StartsWith("-"); ++idx)
            {
                switch (args[idx].ToLower())
                {
                    case "-verbose":
                        verbose = true;
                        break;

                    case "-nocleanup":
                        cleanup = false;
                        break;

                    default:
                        LogConsole("Unknown option: {0}", args[idx]);
                        break;
                }
            }

            return idx;
        }

        public static void LogConsole(String line, params Object[] args)
        {
            Console.WriteLine(line, args);
        }

        /// <summary>
        /// The message is formatted only when verbose is set, so callers pay nothing otherwise.
        /// </summary>
        public static void LogVerbose(String line, params Object[] args)
        {
            if (verbose)
            {
                string tempLine = String.Format(line, args);
                Console.WriteLine("** VERBOSE **  {0}", tempLine);
            }
        }

        public static void LogVerboseException(Exception e)
        {
            if (verbose)
            {
                Console.WriteLine("** VERBOSE **  Exception: {0}", e.Message);
                Console.WriteLine(e.StackTrace);
            }
        }
    }
}
