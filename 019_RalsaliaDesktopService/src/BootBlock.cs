/*
 * Sets and clears the BootBlockEnabled DWORD under Ralsalia\Mirage Desktop Service\BootBlock in
 * HKLM. The register and unregister calls take a hive prefix so they can target a loaded hive,
 * while ClearBootBlock always works on the live SOFTWARE key.
 */
using Ralsalia.Common;

using Ralsalia.Desktop.Common;


namespace Ralsalia.Desktop.Service
{
    public class BootBlock
    {
        public static void RegisterBootBlock(string softwareHivePrefix)
        {
            var bootBlockPath =
                PathUtils.FullPath(softwareHivePrefix, @"\Ralsalia\Mirage Desktop Service\BootBlock");

            using (var key = T.Self.CreateNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, bootBlockPath, Win32Defs.RegSAM.AllAccess))
            {
                // The key is created if it is missing, and the flag is written as DWORD 1.
                key.SetValue(NativeRegistryValue.FromDword("BootBlockEnabled", 1));
            }
        }

        public static void UnregisterBootBlock(string softwareHivePrefix)
        {
            var bootBlockPath =
                PathUtils.FullPath(softwareHivePrefix, @"\Ralsalia\Mirage Desktop Service\BootBlock");

            using (var key = T.Self.CreateNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, bootBlockPath, Win32Defs.RegSAM.AllAccess))
            {
                // Removes only the value; the BootBlock key itself remains.
                key.DeleteValue("BootBlockEnabled");
            }
        }

        public static void ClearBootBlock()
        {
            // Opens the parent key rather than creating it, then deletes the whole BootBlock
            // subkey.
            using (var key = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE,
                                                  "SOFTWARE\\Ralsalia\\Mirage Desktop Service", Win32Defs.RegSAM.AllAccess))
            {
                key.DeleteSubKey("BootBlock");
            }
        }
    }
}
