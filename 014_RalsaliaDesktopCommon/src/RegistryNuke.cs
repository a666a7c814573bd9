/*
 * Removes registry keys and values. The INativeKey overloads act on a parent key that is already
 * open, while the string overloads open a path under HKEY_LOCAL_MACHINE with full access and
 * return quietly when that gives null. The per-key work goes through T.Self.NukeRegistrySubkeys
 * and T.Self.NukeRegistryKey.
 */
using Ralsalia.Common;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Common
{
    public class RegistryNuke
    {
        public static void Nuke(INativeKey key, string subKeyName)
        {
            // A missing subkey is not an error. The using block closes the subkey handle before
            // the parent deletes it.
            using (var subKey = key.OpenSubKey(subKeyName, Win32Defs.RegSAM.AllAccess))
            {
                if (subKey == null)
                {
                    return;
                }
                T.Self.NukeRegistrySubkeys(subKey);
            }
            key.DeleteSubKey(subKeyName);
        }

        public static void NukeSubkeys(INativeKey key)
        {
            // Each child of key is passed by name to NukeRegistryKey; key itself is not deleted
            // here.
            var subKeys = key.GetSubKeyNames();
            foreach(var subKey in subKeys)
            {
                T.Self.NukeRegistryKey(key, subKey);
            }
        }

        public static void Nuke(string fullPath)
        {
            // DirName gives the parent that is opened below, and FileName gives the name removed
            // from it.
            var subKeyPath = PathUtils.DirName(fullPath);
            var subKeyName = PathUtils.FileName(fullPath);
            using (var subKey = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, subKeyPath, Win32Defs.RegSAM.AllAccess))
            {
                if (subKey == null)
                {
                    return;
                }
                T.Self.NukeRegistryKey(subKey, subKeyName);
            }
        }

        public static void NukeSubkeys(string fullPath)
        {
            using (var subKey = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, fullPath, Win32Defs.RegSAM.AllAccess))
            {
                if (subKey == null)
                {
                    return;
                }
                T.Self.NukeRegistrySubkeys(subKey);
            }
        }
        

        public static void NukeValue(string keyPath, string valueName)
        {
            using (var key = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, keyPath, Win32Defs.RegSAM.AllAccess))
            {
                if (key == null)
                {
                    return;
                }
                key.DeleteValue(valueName);
            }
        }
    }
}
