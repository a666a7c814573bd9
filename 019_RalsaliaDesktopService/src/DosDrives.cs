/*
 * Maps NT device paths to DOS drive letters and rewrites paths from device form into drive form.
 * The constructor builds the whole map once from the logical drives. Each drive's device path is
 * added, and so is its symbolic link target when one resolves. GetDosPath then replaces the
 * longest matching device prefix with the drive.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public class DosDrives
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof(DosDrives));

        private Dictionary<string, string> deviceToDosDrives = new Dictionary<string, string>();
        private IWin32Api win32 = T.Self.GetWin32Api();

        public DosDrives()
        {
            logger.DebugFormat("Listing all device paths and matching logical drives:");
            String[] drives = T.Self.GetLogicalDrives();
            for (int i = 0; i < drives.Length; i++)
            {
                AddDrive(drives[i]);
            }
        }

        private void AddDrive(string driveWithSlash)
        {
            // Drops the last character, the trailing backslash, so "C:\" becomes "C:". That is the
            // form passed to QueryDosDevice and used in rewritten paths.
            var drive = driveWithSlash.Remove(driveWithSlash.Length - 1);
            string device = GetDosDevice(drive);
            if (device == null)
            {
                return;
            }
            AddToMap(device, drive);

            string remoteDevice = T.Self.QuerySymbolicLink(device);
            if (remoteDevice == null)
            {
                return;
            }

            // The link target maps to the same drive. Because AddToMap assigns by key, a later
            // drive with the same device overwrites an earlier one.
            AddToMap(remoteDevice, drive);
        }

        private void AddToMap(string device, string drive)
        {
            deviceToDosDrives[device] = drive;
            logger.DebugFormat("Device Path {0} matches Logical Path {1}", device, drive);
        }

        private string GetDosDevice(string drive)
        {
            var sb = new System.Text.StringBuilder(Ralsalia.Common.PathUtils.MAX_PATH);
            // A zero return means QueryDosDevice failed, and the drive is left out of the map.
            if (0 == win32.QueryDosDevice(drive, sb, (UInt32)sb.Capacity))
            {
                logger.DebugFormat("Device Path {0} has no matching drive, discarding ...", sb);
                return null;
            }

            return sb.ToString();
        }

        public string GetDosPath(string path)
        {
            // The trailing backslash goes first. If "\Device\X" maps to "D:", then "\Device\X\"
            // gives "D:" and "\Device\X\dir\" gives "D:\dir".
            path = RemoveTailingSlash(path);

            // The longest matching prefix wins, so overlapping device names map to the most
            // specific device.
            string bestMatch = null;
            foreach (String physicalDeviceName in deviceToDosDrives.Keys)
            {
                // Matching ignores case and does not stop at a separator. With keys "\Device\X"
                // and "\Device\X1", the path "\Device\X1\f" matches both keys.
                if (path.StartsWith(physicalDeviceName, StringComparison.OrdinalIgnoreCase)
                    && (bestMatch == null || physicalDeviceName.Length > bestMatch.Length))
                {
                    bestMatch = physicalDeviceName;
                }
            }

            if (bestMatch != null)
            {
                return deviceToDosDrives[bestMatch] + path.Substring(bestMatch.Length);
            }

            // Null when no device prefix matches the path.
            return null;
        }

        private string RemoveTailingSlash(string path)
        {
            if (path.EndsWith("\\", StringComparison.OrdinalIgnoreCase))
            {
                return path.Substring(0, path.Length - 1);
            }
            return path;
        }
    }
}
