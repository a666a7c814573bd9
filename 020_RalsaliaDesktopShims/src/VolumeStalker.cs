/*
 * Maps a volume name recorded against one system hive to the name of the same volume in another,
 * using the MountedDevices values of both hives. TranslateVolumeName splits off a fixed-length
 * volume prefix, keeps the rest, and converts the prefix to the form used as a MountedDevices
 * value name. In the old hive it finds another value whose data bytes equal that volume's. It
 * looks that second name up in the new hive and again takes a different value with the same data.
 * It then converts the result back and re-appends the rest. Any failed step yields null.
 */
using System;
using Microsoft.Win32;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Shims
{
    public class VolumeStalker
    {
        public static string TranslateVolumeName(string oldSystemHivePrefix, string newSystemHivePrefix, string oldVolumeGuidWithExtra)
        {
            // \\?\Volume{65a21df9-87ce-11df-91b0-806e6f6e6963}
            string extra;
            // If a 48-character volume name is followed by a trailing backslash, extra is "\" and
            // is appended again at the end.
            string oldVolumeGuidWithHash = ParseVolumeGuid(oldVolumeGuidWithExtra, out extra);
            string oldVolumeNameInMounted = GetTheOtherOne(oldSystemHivePrefix, oldVolumeGuidWithHash);
            string newVolumeNameInMounted = GetTheOtherOne(newSystemHivePrefix, oldVolumeNameInMounted);
            if (newVolumeNameInMounted == null)
            {
                return null;
            }
            string newVolumeInSpp = MountedVolumeToSppVolume(newVolumeNameInMounted);

            return newVolumeInSpp + extra;
        }

        // \\?\Volume{65a21df9-87ce-11df-91b0-806e6f6e6963}
        private static string ParseVolumeGuid(string volumeGuidWithExtra, out string extra)
        {
            extra = null;
            // The literal only supplies the 48-character prefix length; shorter input returns
            // null, leaves extra null, and makes the whole translation return null.
            if (volumeGuidWithExtra.Length < @"\??\Volume{65a21df9-87ce-11df-91b0-806e6f6e6963}".Length)
            {
                return null;
            }

            extra = volumeGuidWithExtra.Substring(@"\??\Volume{65a21df9-87ce-11df-91b0-806e6f6e6963}".Length);
            string volumeGuid = volumeGuidWithExtra.Substring(0, @"\??\Volume{65a21df9-87ce-11df-91b0-806e6f6e6963}".Length);
            return SppVolumeToMountedVolume(volumeGuid);
        }

        // \\?\Volume{65a21df9-87ce-11df-91b0-806e6f6e6963} -> \??\Volume{65a21df9-87ce-11df-91b0-806e6f6e6963}
        private static string SppVolumeToMountedVolume(string sppVolume)
        {
            return sppVolume[0] + "?" + sppVolume.Substring(2);
        }

        // \??\Volume{65a21df9-87ce-11df-91b0-806e6f6e6963} -> \\?\Volume{65a21df9-87ce-11df-91b0-806e6f6e6963}
        private static string MountedVolumeToSppVolume(string mountedVolume)
        {
            return mountedVolume[0] + "\\" + mountedVolume.Substring(2);
        }

        private static string GetTheOtherOne(string systemHivePrefix, string name)
        {
            if (name == null)
            {
                return null;
            }

            string mountedDevices = PathUtils.FullPath(systemHivePrefix, @"\MountedDevices");
            using (INativeKey mountedDevicesKey = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, mountedDevices, Win32Defs.RegSAM.Read))
            {
                // A name absent from this hive's MountedDevices gives null.
                NativeRegistryValue localVolumeMetadata = mountedDevicesKey.GetValue(name);
                if (localVolumeMetadata == null)
                {
                    return null;
                }
                byte[] volumeSignature = localVolumeMetadata.data;
                return GetBySignature(mountedDevicesKey, volumeSignature, localVolumeMetadata.name);
            }
        }

        private static string GetBySignature(INativeKey key, byte[] volumeSignature, string valueToIgnore)
        {
            // Scans values in index order and returns the first one whose data matches byte for
            // byte, skipping the looked-up value by a case-insensitive name compare.
            for (int i = 0; i < key.NumValues; i++)
            {
                NativeRegistryValue item = key.GetValue(i);
                if (NotIgnoredValue(item.name, valueToIgnore) && SameSignature(item.data, volumeSignature))
                {
                    return item.name;
                }
            }
            return null;
        }

        private static bool NotIgnoredValue(string value, string valueToIgnore)
        {
            return string.Compare(value, valueToIgnore, StringComparison.OrdinalIgnoreCase) != 0;
        }

        private static bool SameSignature(byte[] left, byte[] right)
        {
            // Arrays of different length never match; otherwise every byte must be equal.
            if (left.Length != right.Length)
            {
                return false;
            }

            for (int i = 0; i < left.Length; i++)
            {
                if (left[i] != right[i])
                {
                    return false;
                }
            }

            return true;
        }
    }
}
