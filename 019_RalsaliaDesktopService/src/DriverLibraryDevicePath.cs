/*
 * Rewrites the DevicePath value under the given prefix's Microsoft\Windows\CurrentVersion key in
 * HKEY_LOCAL_MACHINE. The value is a semicolon-separated list. Entries equal to the driver
 * library's Drv folder, or below it, are removed first. Then either the Drv folder itself is
 * appended, or on XP each of its direct children listed in the new local manifest. Filtering
 * before appending keeps repeated runs from piling up duplicate entries.
 */
using System.Collections.Generic;
using System.IO;
using System;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
    public class DriverLibraryDevicePath
    {
        private IPathLore pathLore = T.Self.GetPathLore();

        private string softwareKeyPrefix;
        private IStreamingManifest newLocalManifest;
        private bool isXp;
        private string driverLibraryPath;

        private DriverLibraryDevicePath(string softwareKeyPrefix, IStreamingManifest newLocalManifest, bool isXp)
        {
            this.softwareKeyPrefix = softwareKeyPrefix;
            this.newLocalManifest = newLocalManifest;
            this.isXp = isXp;
            // The device path entries point at the Drv subfolder of the local driver library.
            driverLibraryPath = PathUtils.FullPath(pathLore.GetPath(SpecialPath.LocalDriverLibraryPath), "Drv");
        }

        public static void AddToDevicePath(string softwareKeyPrefix, IStreamingManifest newLocalManifest, bool isXp)
        {
            new DriverLibraryDevicePath(softwareKeyPrefix, newLocalManifest, isXp).Go();
        }

        private void Go()
        {
            string[] currentPaths = GetDevicePaths();
            // For example, "C:\W\inf;D\Drv\a" with the Drv folder "D\Drv" filters to ["C:\W\inf"],
            // and on non-XP becomes "C:\W\inf;D\Drv".
            List<string> filteredPaths = FilterDriverLibrary(currentPaths);

            if (isXp)
            {
                filteredPaths.AddRange(NewDriverLibraryPaths());
            }
            else
            {
                filteredPaths.Add(driverLibraryPath);
            }

            SetDevicePaths(filteredPaths.ToArray());
        }

        private List<string> FilterDriverLibrary(string[] paths)
        {
            List<string> newPaths = new List<string>();

            foreach (string path in paths)
            {
                if (!IsDriverLibraryPath(path))
                {
                    newPaths.Add(path);
                }
            }

            return newPaths;
        }

        /// <summary>
        /// The match ignores case for the folder itself and uses PathUtils.IsSubDirectory for
        /// entries below it.
        /// </summary>
        private bool IsDriverLibraryPath(string path)
        {
            return (path.Equals(driverLibraryPath, StringComparison.OrdinalIgnoreCase) || PathUtils.IsSubDirectory(driverLibraryPath, path));
        }

        private string[] GetDevicePaths()
        {
            string devicePath;

            using (INativeKey key = OpenDevicePathKey())
            {
                devicePath = NativeRegistryValue.AsString(key.GetValue("DevicePath"));
            }
            // RemoveEmptyEntries drops empty segments, such as those from ";;" or a trailing ";".
            return devicePath.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries);
        }

        private void SetDevicePaths(string[] paths)
        {
            string devicePath = string.Join(";", paths);

            using (INativeKey key = OpenDevicePathKey())
            {
                // The value is written as an expandable string, so entries containing environment
                // variables stay expandable.
                key.SetValue(NativeRegistryValue.FromExpandString("DevicePath", devicePath));
            }
        }

        private INativeKey OpenDevicePathKey()
        {
            string subKey = PathUtils.FullPath(softwareKeyPrefix, @"\Microsoft\Windows\CurrentVersion");
            // AllAccess is requested because the same key is both read and written.
            return T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, subKey, Win32Defs.RegSAM.AllAccess);
        }

        /// <summary>
        /// On XP, only manifest entries that are direct children of the Drv folder are listed.
        /// Deeper entries are not.
        /// </summary>
        private List<string> NewDriverLibraryPaths()
        {
            List<string> results = new List<string>();

            foreach (ManifestNode node in newLocalManifest)
            {
                string path = node.Path;

                if (PathUtils.IsDirectChild(path, driverLibraryPath))
                {
                    results.Add(path);
                }
            }

            return results;
        }
    }
}
