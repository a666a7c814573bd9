/*
 * Makes boot.ini name the machine's actual boot partition when the merged system hive records a
 * different one. Fix builds an instance and runs Go, which compares the desired ARC path with the
 * SystemBootDevice value under the loaded merged hive. Under WinPE the desired path is built from
 * drive C's disk and partition numbers; otherwise it is read from the live CurrentControlSet. When
 * both values exist and differ ignoring case, every case-insensitive occurrence of the merged
 * value on each line is replaced by the desired one. The file is read and written as ASCII, its
 * attributes are cleared for the write and restored afterwards, and logged copies are kept before
 * and after the change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;

namespace Ralsalia.Desktop.Shims
{
    public class FixBootIni
    {
        /// <summary>
        /// Example: disk 0 and partition 1 give "multi(0)disk(0)rdisk(0)partition(1)".
        /// </summary>
        private const string ArcPathFormat = @"multi(0)disk(0)rdisk({0})partition({1})";

        public static void Fix(string bootIniPath, string loadedMergedSystemHive, OSVersion localVersion)
        {
            new FixBootIni(bootIniPath, loadedMergedSystemHive, localVersion).Go();
        }

        private readonly ILogger logger = LogFactory.GetLogger(typeof(FixBootIni));
        private IWin32FileSystem win32FileSystem = T.Self.GetWin32FileSystem();

        private string bootIniPath;
        private string loadedMergedSystemHive;
        private OSVersion localOs;

        private FixBootIni(string bootIniPath, string loadedMergedSystemHive, OSVersion localVersion)
        {
            this.bootIniPath = bootIniPath;
            this.loadedMergedSystemHive = loadedMergedSystemHive;
            this.localOs = localVersion;
        }

        private void Go()
        {
            var desiredBootDevice = GetDesiredBootDevice();
            var cvdBootDevice = GetSystemBootDevice(loadedMergedSystemHive);
            // Either value may be null: from a failed partition lookup or from AsString; the file
            // is then left untouched.
            if (desiredBootDevice == null || cvdBootDevice == null) {
                logger.ErrorFormat("Could not find a boot device - Desired: {0}, CVD: {1}",
                    desiredBootDevice, cvdBootDevice);
                return;
            }
            // Both sides are lowercased invariantly, so values differing only in case count as
            // equal and no rewrite happens.
            if (desiredBootDevice.ToLowerInvariant() == cvdBootDevice.ToLowerInvariant()) {
                logger.DebugFormat("Same boot device ({0}) - not fixing boot.ini", desiredBootDevice);
                return;
            }
            logger.InfoFormat("Different boot device (Desired: {0}, CVD: {1}) - Fixing boot.ini",
                desiredBootDevice, cvdBootDevice);

            SafeReplaceInBootIni(cvdBootDevice, desiredBootDevice);
        }

        private string GetDesiredBootDevice()
        {
            if (localOs == OSVersion.WinPe) {
                return BuildSystemBootDevice();
            }
            // This reads the running machine's registry under HKEY_LOCAL_MACHINE, while the merged
            // hive is read through its own loaded prefix.
            return GetSystemBootDevice(@"SYSTEM\CurrentControlSet");
        }

        private string BuildSystemBootDevice()
        {
            try {
                uint diskNum, partitionNum;
                // Any exception from the partition lookup is logged and turned into null, which
                // makes Go stop without writing.
                T.Self.GetPartitionParamsForDriveC(out diskNum, out partitionNum);
                return string.Format(ArcPathFormat, diskNum, partitionNum);
            }
            catch (Exception e) {
                logger.ErrorFormat("Unable to get partition information for Drive C: - {0}", e.Message);
                return null;
            }
        }

        private string GetSystemBootDevice(string prefix)
        {
            var controlPrefix = PathUtils.FullPath(prefix, "Control");
            using (INativeKey control = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, controlPrefix, Win32Defs.RegSAM.Read)) {
                var value = control.GetValue("SystemBootDevice");
                return NativeRegistryValue.AsString(value);
            }
        }

        private void SafeReplaceInBootIni(string orig, string target)
        {
            try {
                // The ".orig" copy is logged before the change; if the replacement throws, the
                // ".fixed" copy is not logged and the error is logged instead.
                LogBootIni(".orig");
                ReplaceInBootIni(orig, target);
                LogBootIni(".fixed");
            }
            catch (Exception e) {
                logger.ErrorFormat("Failed to replace entries in Boot.ini: {0}", e);
            }
        }

        private void ReplaceInBootIni(string orig, string target)
        {
            var lines = GetLines();
            // Attributes are cleared only after the lines are read, and the original attributes
            // are restored after the write. Because SafeWriteBootIni swallows its own errors, the
            // restore still runs when writing fails.
            FileAttributes origAttributes = win32FileSystem.ClearAttributesForWrite(bootIniPath);
            var modifiedLines = ReplaceInAllLines(lines, orig, target);
            SafeWriteBootIni(modifiedLines);
            win32FileSystem.SetFileAttributes(bootIniPath, origAttributes);
        }

        private IEnumerable<string> ReplaceInAllLines(IEnumerable<string> lines, string orig, string target)
        {
            var buffer = new List<string>();
            foreach (string line in lines) {
                // Each line is rewritten independently, so a value split across lines is not
                // matched.
                var modifiedLine = ReplaceString(line, orig, target, StringComparison.OrdinalIgnoreCase);
                buffer.Add(modifiedLine);
            }
            return buffer;
        }

        private void SafeWriteBootIni(IEnumerable<string> lines)
        {
            try {
                // The same ASCII encoding is used for reading and writing, so the content
                // round-trips unchanged apart from the replacements.
                using (IStreamWriter file = T.Self.CreateStreamWriter(bootIniPath, false, Encoding.ASCII)) {
                    file.WriteLines(lines);
                }
            }
            catch (Exception e) {
                logger.ErrorFormat("Failed to write entries to Boot.ini: {0}", e);
            }
        }

        private IEnumerable<string> GetLines()
        {
            using (IStreamReader reader = T.Self.CreateStreamReader(bootIniPath, Encoding.ASCII)) {
                return reader.ReadAllLines();
            }
        }

        private void LogBootIni(string suffix)
        {
            // The logged copy is named "boot.ini" plus the suffix, for example "boot.ini.orig".
            T.Self.LogFile(typeof(FixBootIni).Name, bootIniPath, "boot.ini" + suffix);
        }

        /// <summary>
        /// Trace: in "multi(0)disk(0)rdisk(0)partition(2)\WINDOWS", replacing
        /// "RDISK(0)PARTITION(2)" with "rdisk(0)partition(1)" finds a match at index 15. It appends
        /// "multi(0)disk(0)" and the new text, resumes the search at 35, finds nothing more and
        /// appends "\WINDOWS". Matches never overlap, because each search resumes after the
        /// previous match.
        /// </summary>
        private static string ReplaceString(string str, string oldValue, string newValue, StringComparison comparison)
        {
            StringBuilder sb = new StringBuilder();

            int previousIndex = 0;
            int index = str.IndexOf(oldValue, comparison);
            while (index != -1) {
                sb.Append(str.Substring(previousIndex, index - previousIndex));
                sb.Append(newValue);
                index += oldValue.Length;

                previousIndex = index;
                index = str.IndexOf(oldValue, index, comparison);
            }
            sb.Append(str.Substring(previousIndex));

            return sb.ToString();
        }
    }
}
