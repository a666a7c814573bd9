/*
 * Adds or removes a path in the DevicePath value of Microsoft\Windows\CurrentVersion under a given
 * software key, and writes the result back as an expandable string. Both checks are ordinal
 * substring searches, so a path already contained anywhere, even inside a longer entry, counts as
 * present.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Shims
{
    public class DevicePathMeddler
    {
        public static void AddToDevicePath(string softwareKey, string pathToAdd)
        {
            string keyPath = PathUtils.FullPath(softwareKey, "\\Microsoft\\Windows\\CurrentVersion");
            using (INativeKey currentVersionKey = OpenSubKeyForWrite(keyPath))
            {
                string originalDevicePath = NativeRegistryValue.AsString(currentVersionKey.GetValue("DevicePath"));
                // When the path is absent it is appended after a ';', so C:\A;C:\B plus C:\C
                // becomes C:\A;C:\B;C:\C.
                if (originalDevicePath.IndexOf(pathToAdd, StringComparison.Ordinal) != -1)
                {
                    return;
                }

                string newDevicePath = originalDevicePath + ';' + pathToAdd;
                currentVersionKey.SetValue(NativeRegistryValue.FromExpandString("DevicePath", newDevicePath));
            }
        }

        public static void RemoveFromDevicePath(string softwareKey, string pathToRemove)
        {
            string keyPath = PathUtils.FullPath(softwareKey, "\\Microsoft\\Windows\\CurrentVersion");
            using (INativeKey currentVersionKey = OpenSubKeyForWrite(keyPath))
            {
                string originalDevicePath = NativeRegistryValue.AsString(currentVersionKey.GetValue("DevicePath"));
                if (originalDevicePath.IndexOf(pathToRemove, StringComparison.Ordinal) == -1)
                {
                    return;
                }

                // Every occurrence is removed and trailing semicolons are trimmed, so C:\A;C:\B
                // minus C:\B becomes C:\A.
                string newDevicePath = originalDevicePath.Replace(pathToRemove, "");
                if (newDevicePath.EndsWith(';'.ToString()))
                    newDevicePath = newDevicePath.TrimEnd(';');
                currentVersionKey.SetValue(NativeRegistryValue.FromExpandString("DevicePath", newDevicePath));
            }
        }

        private static INativeKey OpenSubKeyForWrite(string path)
        {
            return T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, path, Win32Defs.RegSAM.AllAccess);
        }
    }
}
