/*
 * Diagnostic tool that lists the folder contents of every volume the management server reports and
 * writes the listing to a file. Main builds an admin API proxy from the server address and takes
 * the output path, both from the command line. Go fetches the volumes, runs "cmd.exe /c dir" for
 * each volume's path and its parent path, gathering all output in one StringBuilder, and writes
 * that text to the output file only at the end. A failure on one volume is written into the output
 * as text and the loop moves on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Tools.Common;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Tools.SysreportTools
{
    [DevTool("Diagnostic", "Dir all volumes")]
    public class VolumeDirList
    {
        /// <summary>
        /// Expects the server address then the output path; too few arguments or any later failure
        /// prints usage and the exception and returns -1.
        /// </summary>
        public static int Main(string[] args)
        {
            try
            {
                IAdminApi adminApi = new AdminApiProxy(NetUtils.ConstructMgmtAddress(args[0]));
                string outFile = args[1];

                VolumeDirList dirList = new VolumeDirList(adminApi, outFile);
                return dirList.Go();
            }
            catch (Exception e)
            {
                Usage();
                Console.WriteLine(e);
                return -1;
            }
        }

        private static void Usage()
        {
            Console.Out.WriteLine("Usage: {0} [ServerAddress] [OutputFilePath]", typeof(VolumeDirList).Name);
        }

        private readonly IAdminApi adminApi;
        private readonly string outFile;

        public VolumeDirList(IAdminApi adminApi, string outFile)
        {
            this.adminApi = adminApi;
            this.outFile = outFile;
            output = new StringBuilder();
        }

        private IList<VolumeWithCvdCount> volumes;
        private readonly StringBuilder output;

        public int Go()
        {
            GetAllVolumes();
            DirAllVolumes();
            WriteResults();
            return 0;
        }

        private void WriteResults()
        {
            using (TextWriter tw = new StreamWriter(outFile))
            {
                tw.Write(output);
            }
        }

        /// <summary>
        /// The try sits inside the loop, so one failing volume adds an error line and the remaining
        /// volumes are still listed.
        /// </summary>
        private void DirAllVolumes()
        {
            foreach (VolumeWithCvdCount volume in volumes)
                try
                {
                    DirVolume(volume);
                }
                catch (Exception e)
                {
                    output.AppendLine(String.Format("Failed to dir volume: '{0}', exception:{1}", volume.Name, e));
                }
        }

        /// <summary>
        /// Lists both the volume folder and its parent folder, in that order, under one heading
        /// line.
        /// </summary>
        private void DirVolume(VolumeWithCvdCount volume)
        {
            string volumePath = volume.Path;
            string volumeDirPath = StringUtils.GetParentPath(volumePath);

            output.AppendLine(String.Format("Dir of volume: '{0}'", volume.Name));
            DirPath(volumePath);
            DirPath(volumeDirPath);
        }

        private void DirPath(string path)
        {
            // The path is placed inside double quotes in the cmd.exe argument string, so a path
            // that holds a quote character is rejected before the process starts.
            if (path != null && path.Contains("\""))
                throw new ArgumentException(string.Format("Invalid path: '{0}'", path));

            string args = string.Format(@"/c dir ""{0}""", path);
            string cmd = Environment.GetFolderPath(Environment.SpecialFolder.System) + @"\cmd.exe";
            var procInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = cmd,
                Arguments = args,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            var process = new System.Diagnostics.Process { StartInfo = procInfo };
            process.Start();
            // Standard output is read to its end before WaitForExit, so the child never blocks on
            // a full output pipe while this method waits for it.
            while (!process.StandardOutput.EndOfStream)
            {
                output.Append(process.StandardOutput.ReadToEnd());
            }

            process.WaitForExit();
        }

        /// <summary>
        /// Takes the Elements of a single NextVolumes call made with default PageProperties.
        /// </summary>
        private void GetAllVolumes()
        {
            volumes = adminApi.NextVolumes(new PageProperties()).Elements;
        }
    }
}
