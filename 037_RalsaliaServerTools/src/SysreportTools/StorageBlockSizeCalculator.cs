/*
 * Measures the on-disk allocation unit of each storage volume known to a server. Main needs a
 * server address and an existing output directory. It fetches one page of volumes, and any failure
 * there gives null, which the summary reports as 0 volumes. For each volume, CalculatorUtils
 * writes a 1-byte temporary file in the volume's NonSis folder. It reads the file's size and the
 * cluster size of its drive, rounds the size up to whole clusters, and deletes the file. Results
 * are appended to a text file, which the constructor deletes first so each run starts with an
 * empty one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Tools.Common;

namespace Ralsalia.Server.Tools.SysreportTools
{
    [DevTool("Disk", "Calculate storage block size")]
    public class StorageBlockSizeCalculator
    {
        /// <summary>
        /// Set by GetVolumes when it connects to the server.
        /// </summary>
        private static IAdminApi AdminApi;

        /// <summary>
        /// Accepts exactly two arguments; otherwise it prints usage, sets both outputs to null and
        /// returns false.
        /// </summary>
        private static bool GetArgs(IList<string> args, out string serverAddress, out string outputPath)
        {
            if (args.Count != 2)
            {
                Console.WriteLine("Usage: {0} <server address> <output path>", typeof (StorageBlockSizeCalculator).Name);
                outputPath = null;
                serverAddress = null;
                return false;
            }

            serverAddress = args[0];
            outputPath = args[1];
            return true;
        }

        public static void Main(string[] args)
        {
            string serverAddress;
            string outputPath;
            // The program also returns silently when the output directory does not exist.
            if (!GetArgs(args, out serverAddress, out outputPath) || !Directory.Exists(outputPath))
            {
                return;
            }


            var calculator = new CalculatorUtils(GetVolumes(serverAddress), outputPath);
            calculator.Go();
        }

        private static IList<VolumeWithCvdCount> GetVolumes(string serverAddress)
        {
            try
            {
                AdminApi = Utils.ConnectToServer(serverAddress, Console.Out);

                // Only one page, of at most 200 volumes, is requested.
                var pageProperties = new PageProperties { PageSize = 200 };
                return AdminApi.NextVolumes(pageProperties).Elements;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }


    public class CalculatorUtils
    {
        /// <summary>
        /// One byte, the smallest non-empty file, so its rounded size comes out as a single
        /// cluster.
        /// </summary>
        private const int TempFileSize = 1;

        private const string OutputFileName = "StorageBlockSizeCalculator.txt";

        private const string OutputVolumeDescriptionFormat = "Volume Name \"{0}\", Path \"{1}\":";

        /// <summary>
        /// The text ends in a newline and WriteLine adds another, so a blank line separates the
        /// volumes.
        /// </summary>
        private const string OutputInfoFormat = "Creating temporary file {0}.\n" +
                                                "File logical size was {1} bytes.\n" +
                                                "Block physical size was {2} bytes.\n";

        private readonly IList<VolumeWithCvdCount> volumes; 
        private readonly string outputPath;

        #region Dll Import

        [DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        static extern int GetDiskFreeSpaceW([In, MarshalAs(UnmanagedType.LPWStr)] string lpRootPathName,
            out uint lpSectorsPerCluster, out uint lpBytesPerSector, out uint lpNumberOfFreeClusters, out uint lpTotalNumberOfClusters);

        [DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern uint GetCompressedFileSizeW([In, MarshalAs(UnmanagedType.LPWStr)] string lpFileName, 
            [Out, MarshalAs(UnmanagedType.U4)] out uint lpFileSizeHigh);

        #endregion

        public CalculatorUtils(IList<VolumeWithCvdCount> volumes, string outputDir)
        {
            this.volumes = volumes;
            outputPath = outputDir.ConcatPath(OutputFileName);

            if (File.Exists(outputPath))
            {
                File.Delete(outputPath);
            }
        }

        /// <summary>
        /// The cluster size is sectors per cluster times bytes per sector for the file's root, e.g.
        /// 8 × 512 = 4096 for "D:\". The 64-bit size is joined from its high and low 32-bit halves.
        /// The result is rounded up to whole clusters: for fileSize 1, (1 + 4095) / 4096 * 4096 =
        /// 4096. A zero return from GetDiskFreeSpaceW throws Win32Exception, which picks up the
        /// error recorded through SetLastError.
        /// </summary>
        private static void GetFileAndBlockSize(string file, out long fileSize, out long blockSize)
        {
            var fileInfo = new FileInfo(file);

            uint bytesPerSector, sectorsPerCluster;
            uint numberOfFreeClusters, totalNumberOfClusters;
            int result = GetDiskFreeSpaceW(fileInfo.Directory.Root.FullName, out sectorsPerCluster, out bytesPerSector,
                                           out numberOfFreeClusters, out totalNumberOfClusters);
            
            if (result == 0)
            {
                throw new Win32Exception();
            }

            uint blockSizeInBytes = sectorsPerCluster * bytesPerSector;

            uint fileSizeHigh;
            uint fileSizeLow = GetCompressedFileSizeW(file, out fileSizeHigh);

            fileSize = ((long)fileSizeHigh << 32) + fileSizeLow;
            blockSize = (fileSize + blockSizeInBytes - 1) / blockSizeInBytes * blockSizeInBytes;
        }

        public void Go()
        {
            PrintVolumesSummary();
        }

        /// <summary>
        /// A volume whose measurement throws gets a generic line, and the loop moves on to the next
        /// one.
        /// </summary>
        private void PrintVolumesSummary()
        {
            WriteSummary(string.Format("Collecting information from {0} volumes:\n", volumes == null ? 0 : volumes.Count));
            if (volumes == null)
            {
                return;
            }

            foreach (var volume in volumes)
            {
                WriteSummary(GetVolumeInfo(volume));
                try
                {
                    WriteSummary(GetFileSizeInfo(volume.Path.ConcatPath("NonSis")));
                }
                catch (Exception)
                {
                    WriteSummary(string.Format("Unable to calculate volume information.\n"));
                }
            }
        }

        private static string GetVolumeInfo(VolumeWithCvdCount volume)
        {
            return string.Format(OutputVolumeDescriptionFormat, volume.Name, volume.Path);
        }

        /// <summary>
        /// Opens the output file in append mode for each write; a failure is reported on the
        /// console, not thrown.
        /// </summary>
        private void WriteSummary(string info)
        {
            try
            {
                using (StreamWriter writer = new StreamWriter(outputPath, true))
                {
                    writer.WriteLine(info);
                }
            }
            catch (Exception)
            {
                Console.WriteLine("Can't write to file {0}", outputPath);
            }
        }

        /// <summary>
        /// The temporary file is removed after measuring, and its path appears in the returned
        /// text.
        /// </summary>
        private static string GetFileSizeInfo(string path)
        {
            var file = CreateTempFile(path);
            long fileSize, blockSize;
            GetFileAndBlockSize(file, out fileSize, out blockSize);

            DeleteTempFile(file);
            return string.Format(OutputInfoFormat, file, fileSize.ToString(), blockSize.ToString());
        }

        private static string CreateTempFile(string path)
        {
            // A random file name keeps the temporary file from clashing with existing files in the
            // folder.
            string filePath = path.ConcatPath(Path.GetRandomFileName());
            File.WriteAllBytes(filePath, new byte[TempFileSize]);
            return filePath;
        }

        private static void DeleteTempFile(string filePath)
        {
            File.Delete(filePath);
        }
    }
}
