/*
 * Answers whether Windows has work waiting for a reboot, using three independent checks.
 * IsPendingComponentReboot looks for a pending.xml file in the Windows winsxs folder or for the
 * Windows Update RebootRequired registry key. HavePendingRegistryRenames looks for queued file
 * renames in the Session Manager key, and HaveDownloadedNotInstalledUpdates counts pending updates
 * that are already downloaded. Missing keys or values count as nothing pending.
 */
using System;
using System.Linq;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;
using Microsoft.Win32;
using System.Collections.Generic;

namespace Ralsalia.Desktop.Service
{
    public class WindowsUpdateInterviewer : IWindowsUpdateInterviewer
    {
        private static ILogger logger = LogFactory.GetLogger(typeof(WindowsUpdateInterviewer));

        public bool IsPendingComponentReboot()
        {
            // The file check runs first; the registry lookup is skipped when the file exists.
            return PendingXmlFileExists() || WindowsUpdateRebootRequired();
        }

        public bool HavePendingRegistryRenames()
        {
            using (var subKey = OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager"))
            {
                if (subKey == null)
                {
                    return false;
                }

                NativeRegistryValue renamesValue = subKey.GetValue("PendingFileRenameOperations");
                return ContainRenames(renamesValue);
            }
        }

        public bool HaveDownloadedNotInstalledUpdates()
        {
			LogBook.LogMajorInfo("Checking for downloaded Windows updates, this may take a while...");

            IEnumerable<IPendingWindowsUpdate> updates = T.Self.GetPendingWindowsUpdates();             
            // A null result is treated like an empty list. Otherwise each update's IsDownloaded
            // flag is counted.
            if (updates == null)
            {
                return false;
            }

			int countDownloaded = updates.Count(u => u.IsDownloaded); 		
			LogBook.LogMajorInfo("Found {0} downloaded Windows updates.", countDownloaded);
		
			// Example: three pending updates with one downloaded return true; three that are not
			// downloaded return false.
			return countDownloaded != 0;
        }

        private bool ContainRenames(NativeRegistryValue renamesValue)
        {
            if (renamesValue == null)
            {
                return false;
            }

            string[] renames = NativeRegistryValue.AsMultiString(renamesValue);
            // A value that exists but holds no strings counts as no renames; otherwise all entries
            // are logged on one line.
            if (renames.Length == 0)
            {
                return false;
            }

            logger.InfoFormat("pending renames found: {0}", string.Join(",", renames));
            return true;
        }

        private INativeKey OpenSubKey(string path)
        {
            return T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, path, Win32Defs.RegSAM.Read);
        }

        private bool WindowsUpdateRebootRequired()
        {
            using (var subKey =
                OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"))
            {
                if (subKey == null)
                {
                    return false;
                }

                logger.Info("Windows Update RebootRequired key found");
                // Only the key's existence matters; its values are never read.
                return true;
            }
        }

        private bool PendingXmlFileExists()
        {
            var windowsDir = T.Self.GetPathLore().GetPath(SpecialPath.WindowsDir);
            var pendingXmlFile = Ralsalia.Common.PathUtils.FullPath(windowsDir, @"\winsxs\pending.xml");
            if (T.Self.GetWin32FileSystem().FileExists(pendingXmlFile))
            {
                logger.Info("Pending XML file found");
                return true;
            }
            return false;
        }
    }
}
