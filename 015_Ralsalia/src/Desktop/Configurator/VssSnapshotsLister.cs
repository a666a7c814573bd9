/*
 * Queries WMI's Win32_ShadowCopy class for every shadow copy and turns each result into a
 * timestamp and device path, which ToString shows with the copy's age in minutes.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace Ralsalia.Desktop.Configurator
{
    internal class VssSnapshotInfo
    {
        public DateTime Timestamp { get; set; }

        public string VssVolumePath { get; set; }

        public override string ToString()
        {
            // The int cast truncates the age toward zero, so 90.7 minutes shows as 90.
            return string.Format("{0} ({1} minutes ago)", Timestamp,
                (int)(DateTime.Now - Timestamp).TotalMinutes);
        }
    }

    internal class VssSnapshotsLister
    {
        public static List<VssSnapshotInfo> GetSnapshots()
        {
            List<VssSnapshotInfo> snapshots = new List<VssSnapshotInfo>();
            string cmd = string.Format(@"SELECT InstallDate , DeviceObject FROM Win32_ShadowCopy");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(cmd);
            ManagementObjectCollection coll = searcher.Get();
            foreach (ManagementObject shadow in coll)
            {
                // The first 14 characters of the WMI datetime string run from year to second and
                // match the yyyyMMddHHmmss pattern below; the fractional seconds and offset after
                // them are dropped.
                string installDateString = ((string)shadow["InstallDate"]).Substring(0, 14);

                snapshots.Add(new VssSnapshotInfo
                {
                    Timestamp = DateTime.ParseExact(installDateString, "yyyyMMddHHmmss", null),
                    VssVolumePath = (string)shadow["DeviceObject"]
                });
            }

            return snapshots;
        }
    }
}
