/*
 * Collects parsed INF information for the driver packages in the DriverStore FileRepository
 * folder. CollectDriverBundle walks the folder's entries and treats each subdirectory as a
 * package. It parses the INF inside each package and gathers the results in a list field. On OS
 * major version 5 the list is empty. Any exception, including a quit request, yields a bundle with
 * an empty InfInfo array instead of a partial one.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using FileSystemEntryInfo = Ralsalia.Desktop.Common.Win32Defs.FileSystemEntryInfo;

namespace Ralsalia.Desktop.Service
{
    public class DriverBundleCensus
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof(DriverBundleCensus));

        private string driverStorePath;
        private IThrottler throttler = T.Self.GetThrottler();
        /// <summary>
        /// Rebuilt at the start of each UnsafeInfInfoList call and filled by AddInf as entries are
        /// parsed.
        /// </summary>
        private List<InfInfo> result;

        public DriverBundleCensus()
        {
            // Resolves to the FileRepository folder under the system directory.
            driverStorePath = PathUtils.FullPath(T.Self.GetPathLore().GetPath(SpecialPath.SystemDir), @"\DriverStore\FileRepository");
        }

        public DriverBundle CollectDriverBundle()
        {
            try
            {
                return new DriverBundle
                    {
                        InfInfo = UnsafeInfInfoList().ToArray()
                    };
            }
            catch (Exception e)
            {
                // A quit request is expected during shutdown, so it is only traced, not warned
                // about.
                if (e is QuitEventException)
                {
                    logger.Trace("Quit event detected, setting empty drive bundle");
                }
                else
                {
                    logger.WarnFormat("Failed to collect DriverBundle: {0}", e);                
                }

                return new DriverBundle
                    {
                        InfInfo = new InfInfo[]{}
                    };
            }
        }

        private List<InfInfo> UnsafeInfInfoList()
        {
            result = new List<InfInfo>();

            if (WinXP())
            {
                // DriverStore doesn't exist on XP.
                return result;
            }

            foreach (FileSystemEntryInfo info in DriverStoreEnumerable())
            {
                AddInf(info);
            }

            return result;
        }

        private bool WinXP()
        {
            return T.Self.GetOsVersion().Version.Major == 5;
        }

        IEnumerable<FileSystemEntryInfo> DriverStoreEnumerable()
        {
            return T.Self.GetDirectoryEnumerable(driverStorePath);
        }

        private void AddInf(FileSystemEntryInfo fileInfo)
        {
            // Checked once per entry, so a quit request stops the walk between entries. I/O is
            // throttled before each package is touched.
            T.Self.GetQuitEvent().CheckQuitEvent();
            throttler.ThrottleIo();

            // Only directories are driver packages. Plain files in the repository are skipped.
            if (!IsDirectory(fileInfo))
            {
                return;
            }

            string infName = InfNameFromPackageName(fileInfo.cFileName);
            string infPath = PathUtils.FullPath(driverStorePath, fileInfo.cFileName, infName);
            AddInf(infPath, infName);
        }

        private void AddInf(string path, string infName)
        {
            try
            {
                InfInfo parsedInf = T.Self.ParseInf(path);
                parsedInf.InfName = infName;
                result.Add(parsedInf);
            }
            catch (Exception e)
            {
                // A package whose INF fails to parse is logged and left out, and the walk
                // continues with the next entry.
                logger.WarnFormat("Failed to parse inf: {0}, exception: {1}", path, e);
            }
        }

        private static bool IsDirectory(FileSystemEntryInfo info)
        {
            // 0x10 is the directory attribute bit.
            return ((info.dwFileAttributes & 0x000000010) != 0);
        }

        private string InfNameFromPackageName(string driverPackage)
        {
            // Finds where ".inf_" starts and adds its length minus one, which gives the index of
            // the underscore. The substring up to that index keeps the ".inf" suffix. For example,
            // "foo.inf_amd64_x" gives index 3+5-1=7 and returns "foo.inf".
            int indexFirstUnderscore = driverPackage.IndexOf(".inf_", StringComparison.OrdinalIgnoreCase) +
                                       ".inf_".Length - 1;
            return driverPackage.Substring(0, indexFirstUnderscore);
        }
    }
}
