using System;
using System.Runtime.InteropServices;

using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;

namespace Desktop.AdvanceCA
{
    public class RegistryUtils
    {
        readonly Session session;

        public RegistryUtils(Session session)
        {
            this.session = session;
        }

        public void SafeNukeSubKey(string parentKeyPath, string subkeyName)
        {
            try
            {
                UnsafeNukeSubKey(parentKeyPath, subkeyName);
            }
            catch (Exception ex)
            {
                session.Log("Error while tryin to delete registry key [{0}] under '{1}'. Error: {2}", parentKeyPath, subkeyName, ex.Message);
            }
        }

        static void UnsafeNukeSubKey(string parentKeyPath, string subkeyName)
        {
            // The parent key is opened writable; if it is missing there is nothing to delete, so
            // the method returns quietly.
            using (var parentKey = Registry.LocalMachine.OpenSubKey(parentKeyPath, true))
            {
                if (parentKey == null)
                    return;

                // This throws if the subkey is missing, and the caller logs the failure and goes
                // on.
                parentKey.DeleteSubKeyTree(subkeyName);
            }
        }

        public void SafeNukeValue(string keyPath, string valueName)
        {
            try
            {
                UnsafeNukeValue(keyPath, valueName);
            }
            catch (Exception ex)
            {
                session.Log("Error while tryin to delete registry value [{0}] under '{1}'. Error: {2}", keyPath, valueName, ex.Message);
            }
        }

        void UnsafeNukeValue(string keyPath, string valueName)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(keyPath, true))
            {
                if (key == null)
                    return;

                // This throws if the value is missing, and the caller logs the failure and goes
                // on.
                key.DeleteValue(valueName);
            }
        }

        /// <summary>
        /// This is the predefined HKEY_LOCAL_MACHINE handle. The unchecked cast sign-extends it on
        /// 64-bit, which matches the Windows definition.
        /// </summary>
        public static readonly IntPtr HKEY_LOCAL_MACHINE = new IntPtr(unchecked((int)0x80000002u));

        [Flags]
        public enum RegOption : uint
        {
            NonVolatile = 0x00000000, //This key is not volatile; this is the default. The information is stored in a file and is preserved when the system is restarted. The RegSaveKey function saves keys that are not volatile.
            Volatile = 0x00000001, // All keys created by the function are volatile. The information is stored in memory and is not preserved when the corresponding registry hive is unloaded. For HKEY_LOCAL_MACHINE, this occurs only when the system initiates a full shutdown. For keys under HKEY_USERS and HKEY_CURRENT_USER, the corresponding hive is unloaded when the last handle to the key is closed.
            CreateLink = 0x00000002, // This key is a symbolic link. The target path is assigned to the L"SymbolicLinkValue" value of the key. The target path must be an absolute registry path.
            BackupRestore = 0x00000004, // If this flag is set, the function ignores the samDesired parameter and attempts to open the key with the access required to backup or restore the key. If the calling thread has the SE_BACKUP_NAME privilege enabled, the key is opened with the ACCESS_SYSTEM_SECURITY and KEY_READ access rights. If the calling thread has the SE_RESTORE_NAME privilege enabled, beginning with Windows Vista the key is opened with the ACCESS_SYSTEM_SECURITY and KEY_WRITE access rights. If both privileges are enabled, the key has the combined access rights for both privileges. For more information, see Running with Special Privileges.
            OpenLink = 0x00000008 // Open the symbolic link.
        }

        [Flags]
        public enum RegSAM : uint
        {
            QueryValue = 0x00000001,
            SetValue = 0x00000002,
            CreateSubKey = 0x00000004,
            EnumerateSubKeys = 0x00000008,
            Notify = 0x00000010,
            CreateLink = 0x00000020,
            WOW64_32Key = 0x00000200,
            WOW64_64Key = 0x00000100,
            /// <summary>
            /// This is the mask covering both WOW64 view flags, not a view of its own.
            /// </summary>
            WOW64_Res = 0x00000300,
            Read = 0x00020019,
            Write = 0x00020006,
            Execute = 0x00020019,
            AllAccess = 0x000f003f,
            ReadWrite = 0x0002001f
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Int32 RegOpenKeyExW(IntPtr hKey, string subKey, RegOption dwOptions,
            RegSAM samDesired, out IntPtr phkResult);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern Int32 RegCloseKey(IntPtr hKey);

        public static bool IsKeyExistsWithoutWowRedirection(string subKey)
        {
            IntPtr hResult;

            // KEY_WOW64_64KEY makes the lookup read the 64-bit view, so a 32-bit installer process
            // still finds uninstall entries it would otherwise miss through redirection.
            var res = RegOpenKeyExW(HKEY_LOCAL_MACHINE, subKey, RegOption.NonVolatile, RegSAM.Read | RegSAM.WOW64_64Key, out hResult);

            // Any nonzero status, such as access denied, counts as "not found", not only a missing
            // key.
            var ret = res == 0;

            // The handle is opened only on success, so it is closed only then.
            if (ret)
                RegCloseKey(hResult);

            return ret;
        }
    }
}
