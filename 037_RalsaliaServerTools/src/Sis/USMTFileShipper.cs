/*
 * Exports the USMT folders for Windows 7, 8.1 and 10 from the SIS store into <outputDir>\USMT. The
 * constructor connects to the management server. ExportFiles makes sure the folder exists, then
 * runs ExportUsmtSet through SafeExport, which prints any exception instead of throwing.
 * ExportUsmtSet empties the target, asks the server for each version's USMT path, extracts each
 * distinct path once into a folder named after the version, and records every export in a summary
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Tools.Sis
{
    public class USMTFileShipper
    {
        private const string usmtFolder = "USMT";
        private readonly AdminApiProxy adminApi;
        private string outputDir;
        protected static readonly IFileSystem OutFileSystem = new NasFileSystem(ToolsEntryPoint.ThreadPool);

        public USMTFileShipper(string server, string outputDir)
        {
            adminApi = Utils.ConnectToServer(server, Console.Out);
            // Path.Combine, so the export always goes into a USMT subfolder of the given
            // directory.
            this.outputDir = Path.Combine(outputDir, usmtFolder);
        }

        public void ExportFiles()
        {
            if (!outputDir.EndsWith("\\"))
                outputDir += "\\";


            if (!Directory.Exists(outputDir))
                Directory.CreateDirectory(outputDir);

            // Errors are printed with the method name, so ExportFiles returns normally even when
            // nothing was exported.
            SafeExport(ExportUsmtSet);
        }

        private static void SafeExport(Action exportAction)
        {
            try
            {
                Console.WriteLine("Running export action {0}...", exportAction.Method.Name);
                exportAction();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error running export action {0}...", exportAction.Method.Name);
                Console.WriteLine(ex);
            }
        }

        private void ExportUsmtSet()
        {

            IFileSystem nativeFs= new NativeFileSystem(ToolsEntryPoint.ThreadPool);

            Console.WriteLine("Cleaning target area...");
            // The whole USMT output folder is deleted recursively, which removes earlier exports.
            // It is recreated on the next line, so the folder made in ExportFiles does not survive
            // as-is.
            nativeFs.DeleteDir(new FileProperties {path = outputDir}, true);
            Console.WriteLine("Creating target area...");
            nativeFs.CreateDirectory(new FileProperties {path = outputDir});

            // Tracks server paths already extracted. For example, when Win8_1 and Win10 report the
            // same USMT path, only Win8_1 is extracted and Win10 is skipped with a message.
            var exportedPaths = new HashSet<string>();
            using (var resultMsi = new StreamWriter(StringUtils.ConcatPath(outputDir, "USMT_Manifests.xml")))
            {
                var versions = new[] {OSVersion.Win7, OSVersion.Win8_1, OSVersion.Win10};
                foreach (OSVersion version in versions)
                {
                    string usmtPath = adminApi.GetUsmtFolderPath(version);
                    if (usmtPath == null)
                    {
                        Console.WriteLine("Could not find USMT data for version {0}", version);
                        continue;
                    }

                    // The SIS root is located from the server-reported path on the native file
                    // system, and the path inside that root is derived from it below.
                    string sisPath = SisUtils.FindSisRoot(nativeFs, usmtPath);
                    string localFolderName = StringUtils.ConcatPath(outputDir, version.ToString());

                    if (nativeFs.IsDir(localFolderName) || exportedPaths.Contains(usmtPath))
                    {
                        Console.WriteLine("Folder {0} was already exported by different OS version", localFolderName);
                        continue;
                    }

                    string insidePathSisRoot = SisUtils.ExtractInSisPath(usmtPath, sisPath);

                    SisExtract.ExtractFromSis(sisPath, insidePathSisRoot, localFolderName, true, OutFileSystem, false);
                    exportedPaths.Add(usmtPath);
                    string logEntry = string.Format("USMT Path for {0} Exported from {1} to {2}", version, usmtPath,
                        localFolderName);
                    Console.WriteLine(logEntry);
                    // Each line is the same plain-text message that is printed to the console.
                    resultMsi.WriteLine(logEntry);
                }
            }
        }
    }
}
