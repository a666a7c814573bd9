/*
 * Produces an empty registry hive file at the given path. It creates a temporary empty key under
 * HKEY_LOCAL_MACHINE, saves that key to the file with RegSaveKeyEx, then closes and deletes the
 * key.
 */
using System;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public class EmptyHive
    {
        public static void CreateEmptyHive(string path)
        {
            IWin32Registry registry = T.Self.GetWin32Registry();
            const string subKey = @"SOFTWARE\Ralsalia\Mirage Desktop Service\MirageTempEmptyKey";
            // Any leftover key from an earlier run is deleted first, so the saved hive starts from
            // a freshly created, empty key.
            registry.RegDeleteKey(Win32Defs.HKEY_LOCAL_MACHINE, subKey);
            // BACKUP_RESTORE is the create option used for the key whose handle is passed to
            // RegSaveKeyEx.
            const Win32Defs.RegOption regOption = Win32Defs.RegOption.BACKUP_RESTORE;
            const Win32Defs.RegSAM regSam = Win32Defs.RegSAM.AllAccess;
            IntPtr handle = registry.RegCreateKey(Win32Defs.HKEY_LOCAL_MACHINE, subKey, regOption, regSam);
            // 2 is the latest hive file format accepted by RegSaveKeyEx.
            const int latestHiveFormat = 2;
            registry.RegSaveKeyEx(handle, path, IntPtr.Zero, latestHiveFormat);
            registry.RegCloseKey(handle);
            registry.RegDeleteKey(Win32Defs.HKEY_LOCAL_MACHINE, subKey);
        }
    }
}
