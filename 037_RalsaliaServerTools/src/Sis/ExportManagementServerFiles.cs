/*
 * Command-line entry point that takes a server address and an output directory and hands them to
 * ManagementServerFileShipper, which connects and writes the exported files.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Server.Tools.Common;

namespace Ralsalia.Server.Tools.Sis
{
    [DevTool("SIS", "Export EvteTo Mirage system files from the SIS (older EvteTo Mirage versions)")]
    public class ExportManagementServerFiles
    {
        public static void Main(string[] args)
        {
            string server;
            string outputDir;
            if (!GetOptions(args, out server, out outputDir))
            {
                return;
            }

            ManagementServerFileShipper fileShipper = new ManagementServerFileShipper(server, outputDir);
            fileShipper.ExportFiles();
        }

        /// <summary>
        /// Exactly two arguments are required. Otherwise it prints usage, sets both out values to
        /// null as the language requires, and returns false so Main exits without connecting.
        /// </summary>
        private static bool GetOptions(IList<string> args, out string server, out string outputDir)
        {
            if (2 != args.Count) 
            {
                Console.WriteLine("Usage: {0} <server address> <output dir>", typeof(ExportManagementServerFiles).Name);
                outputDir = null;
                server = null;
                return false;
            }

            server = args[0];
            outputDir = args[1];
            return true;
        }
    }
}
