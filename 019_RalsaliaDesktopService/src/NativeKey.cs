using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// An open registry key reached through the native registry API (advapi32), so that values
    /// keep their raw type and data, and links, security and hive files can be handled.
    /// Constructors create the key when it is missing; OpenSubKey gives null for a missing key.
    /// </summary>
    public class NativeKey : INativeKey
    {
        private const int ERROR_SUCCESS = 0;
        private const int ERROR_FILE_NOT_FOUND = 2;
        private const int ERROR_MORE_DATA = 234;
        private const int ERROR_NO_MORE_ITEMS = 259;
        private const int ERROR_INSUFFICIENT_BUFFER = 122;
        private const uint REG_OPTION_VOLATILE = 0x1;
        private const uint REG_OPTION_CREATE_LINK = 0x2;
        private const uint REG_OPTION_OPEN_LINK = 0x8;
        private const uint KEY_CREATE_LINK = 0x20;
        private const uint REG_LINK = 6;
        private const uint REG_FORCE_RESTORE = 0x8;
        private const uint KeySecurityInformation = 0x7; // owner, group and DACL
        private const string SymbolicLinkValueName = "SymbolicLinkValue";
        private const int MaxNameLength = 16384;

        private readonly IntPtr handle;
        private readonly IntPtr root;
        private readonly string keyPath;

        public NativeKey(IntPtr key, string keyPath, Win32Defs.RegSAM desiredAccess)
            : this(key, keyPath, null, desiredAccess)
        {
        }

        public NativeKey(IntPtr key, string keyPath, string className, Win32Defs.RegSAM desiredAccess)
            : this(key, keyPath, Create(key, keyPath, className, 0, (uint)desiredAccess))
        {
        }

        private NativeKey(IntPtr root, string keyPath, IntPtr handle)
        {
            this.root = root;
            this.keyPath = keyPath;
            this.handle = handle;
        }

        public static INativeKey OpenSubKey(IntPtr key, string path, Win32Defs.RegSAM desiredAccess)
        {
            IntPtr result;
            int status = RegOpenKeyEx(key, path, 0, (uint)desiredAccess, out result);
            if (status == ERROR_FILE_NOT_FOUND)
            {
                return null;
            }
            Check(status, path);
            return new NativeKey(key, path, result);
        }

        /// <summary>
        /// Opens the path one key at a time, each found among its parent's subkeys by name,
        /// ignoring case; null when a key on the way is missing.
        /// </summary>
        public static INativeKey OpenSubKeyViaRecursiveEnumeration(IntPtr key, string path, Win32Defs.RegSAM desiredAccess)
        {
            string[] names = path.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            INativeKey current = OpenSubKey(key, "", names.Length == 0 ? desiredAccess : Win32Defs.RegSAM.Read);
            for (int i = 0; i < names.Length && current != null; ++i)
            {
                string name = Array.Find(current.GetSubKeyNames(), n => String.Equals(n, names[i], StringComparison.OrdinalIgnoreCase));
                INativeKey next = name == null ? null
                    : OpenSubKey(current.UnsafeHandle, name, i == names.Length - 1 ? desiredAccess : Win32Defs.RegSAM.Read);
                current.Dispose();
                current = next;
            }
            return current;
        }

        private static IntPtr Create(IntPtr key, string path, string className, uint options, uint access)
        {
            IntPtr result;
            uint disposition;
            Check(RegCreateKeyEx(key, path, 0, className, options, access, IntPtr.Zero, out result, out disposition), path);
            return result;
        }

        private static void Check(int status, string path)
        {
            if (status != ERROR_SUCCESS)
            {
                throw new Win32Exception(status, String.Format("Registry key {0}", path));
            }
        }

        public bool IsSymbolicLink()
        {
            IntPtr link;
            if (RegOpenKeyEx(root, keyPath, REG_OPTION_OPEN_LINK, (uint)Win32Defs.RegSAM.QueryValue, out link) != ERROR_SUCCESS)
            {
                return false;
            }
            try
            {
                uint type;
                int size = 0;
                int status = RegQueryValueEx(link, SymbolicLinkValueName, IntPtr.Zero, out type, null, ref size);
                return (status == ERROR_SUCCESS || status == ERROR_MORE_DATA) && type == REG_LINK;
            }
            finally
            {
                RegCloseKey(link);
            }
        }

        public NativeRegistryValue GetValue(string valueName)
        {
            uint type;
            int size = 0;
            int status = RegQueryValueEx(handle, valueName, IntPtr.Zero, out type, null, ref size);
            if (status == ERROR_FILE_NOT_FOUND)
            {
                return null;
            }
            var data = new byte[size];
            status = RegQueryValueEx(handle, valueName, IntPtr.Zero, out type, data, ref size);
            if (status == ERROR_FILE_NOT_FOUND)
            {
                return null;
            }
            Check(status, keyPath);
            return new NativeRegistryValue { name = valueName, type = type, dataSize = size, data = data };
        }

        public NativeRegistryValue GetValue(int i)
        {
            int nameLength = MaxNameLength;
            var name = new StringBuilder(nameLength);
            uint type;
            int size = 0;
            Check(RegEnumValue(handle, i, name, ref nameLength, IntPtr.Zero, out type, null, ref size), keyPath);
            return GetValue(name.ToString());
        }

        public void SetValue(NativeRegistryValue value)
        {
            Check(RegSetValueEx(handle, value.name, 0, value.type, value.data, value.dataSize), keyPath);
        }

        public void DeleteValue(string valueName)
        {
            Check(RegDeleteValue(handle, valueName), keyPath);
        }

        public string GetSubKeyName(int i)
        {
            int nameLength = MaxNameLength;
            var name = new StringBuilder(nameLength);
            long lastWrite;
            Check(RegEnumKeyEx(handle, i, name, ref nameLength, IntPtr.Zero, null, IntPtr.Zero, out lastWrite), keyPath);
            return name.ToString();
        }

        public string[] GetSubKeyNames()
        {
            var names = new List<string>();
            for (int i = 0; i < NumSubKeys; ++i)
            {
                names.Add(GetSubKeyName(i));
            }
            return names.ToArray();
        }

        public string[] GetValueNames()
        {
            var names = new List<string>();
            for (int i = 0; ; ++i)
            {
                int nameLength = MaxNameLength;
                var name = new StringBuilder(nameLength);
                uint type;
                int size = 0;
                int status = RegEnumValue(handle, i, name, ref nameLength, IntPtr.Zero, out type, null, ref size);
                if (status == ERROR_NO_MORE_ITEMS)
                {
                    return names.ToArray();
                }
                Check(status, keyPath);
                names.Add(name.ToString());
            }
        }

        public INativeKey CreateSubKey(string subKeyName, Win32Defs.RegSAM desiredAccess)
        {
            return CreateSubKey(subKeyName, null, desiredAccess);
        }

        public INativeKey CreateSubKey(string subKeyName, string className, Win32Defs.RegSAM desiredAccess)
        {
            return new NativeKey(handle, subKeyName, Create(handle, subKeyName, className, 0, (uint)desiredAccess));
        }

        public INativeKey CreateRegistryLink(string subKeyName)
        {
            return new NativeKey(handle, subKeyName, Create(handle, subKeyName, null, REG_OPTION_CREATE_LINK,
                (uint)Win32Defs.RegSAM.AllAccess | KEY_CREATE_LINK));
        }

        /// <summary>
        /// The target is a native registry path, such as \REGISTRY\MACHINE\SOFTWARE\Policies.
        /// </summary>
        public INativeKey CreateVolatileRegistryLinkWithTarget(string subKeyName, string targetPath)
        {
            var link = new NativeKey(handle, subKeyName, Create(handle, subKeyName, null,
                REG_OPTION_CREATE_LINK | REG_OPTION_VOLATILE, (uint)Win32Defs.RegSAM.AllAccess | KEY_CREATE_LINK));
            byte[] target = Encoding.Unicode.GetBytes(targetPath);
            link.SetValue(new NativeRegistryValue { name = SymbolicLinkValueName, type = REG_LINK, data = target, dataSize = target.Length });
            return link;
        }

        public INativeKey OpenSubKey(string subKeyName, Win32Defs.RegSAM desiredAccess)
        {
            return OpenSubKey(handle, subKeyName, desiredAccess);
        }

        public void DeleteSubKey(string subKeyName)
        {
            Check(RegDeleteTree(handle, subKeyName), subKeyName);
            Check(RegDeleteKey(handle, subKeyName), subKeyName);
        }

        /// <summary>
        /// Deletes the subtree one key at a time, for systems without RegDeleteTree.
        /// </summary>
        public void GentlyDeleteSubKey(string subKeyName)
        {
            using (var subKey = OpenSubKey(subKeyName, Win32Defs.RegSAM.AllAccess))
            {
                if (subKey == null)
                {
                    return;
                }
                foreach (var name in subKey.GetSubKeyNames())
                {
                    subKey.GentlyDeleteSubKey(name);
                }
            }
            Check(RegDeleteKey(handle, subKeyName), subKeyName);
        }

        public void SaveToFile(string path)
        {
            Check(RegSaveKey(handle, path, IntPtr.Zero), keyPath);
        }

        public void RestoreFromFile(string filePath)
        {
            Check(RegRestoreKey(handle, filePath, REG_FORCE_RESTORE), keyPath);
        }

        public int NumSubKeys
        {
            get
            {
                int subKeys, values;
                QueryInfo(null, out subKeys, out values);
                return subKeys;
            }
        }

        public int NumValues
        {
            get
            {
                int subKeys, values;
                QueryInfo(null, out subKeys, out values);
                return values;
            }
        }

        public string ClassString
        {
            get
            {
                var className = new StringBuilder(MaxNameLength);
                int subKeys, values;
                QueryInfo(className, out subKeys, out values);
                return className.ToString();
            }
        }

        private void QueryInfo(StringBuilder className, out int subKeys, out int values)
        {
            int classLength = className == null ? 0 : className.Capacity;
            int maxSubKeyLength, maxClassLength, maxValueNameLength, maxValueLength, securityLength;
            long lastWrite;
            Check(RegQueryInfoKey(handle, className, ref classLength, IntPtr.Zero, out subKeys, out maxSubKeyLength,
                out maxClassLength, out values, out maxValueNameLength, out maxValueLength, out securityLength,
                out lastWrite), keyPath);
        }

        public byte[] GetSecurityBuffer()
        {
            int size = 0;
            int status = RegGetKeySecurity(handle, KeySecurityInformation, null, ref size);
            if (status != ERROR_INSUFFICIENT_BUFFER)
            {
                Check(status, keyPath);
            }
            var buffer = new byte[size];
            Check(RegGetKeySecurity(handle, KeySecurityInformation, buffer, ref size), keyPath);
            return buffer;
        }

        public void SetSecurityBuffer(byte[] securityBuffer)
        {
            Check(RegSetKeySecurity(handle, KeySecurityInformation, securityBuffer), keyPath);
        }

        public void CopySecurity(INativeKey source)
        {
            SetSecurityBuffer(source.GetSecurityBuffer());
        }

        public string SafeObjectName()
        {
            return keyPath ?? String.Empty;
        }

        public IntPtr UnsafeHandle
        {
            get { return handle; }
        }

        public void Dispose()
        {
            RegCloseKey(handle);
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegOpenKeyEx(IntPtr hKey, string subKey, uint options, uint samDesired, out IntPtr result);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegCreateKeyEx(IntPtr hKey, string subKey, uint reserved, string className, uint options,
            uint samDesired, IntPtr securityAttributes, out IntPtr result, out uint disposition);

        [DllImport("advapi32.dll")]
        private static extern int RegCloseKey(IntPtr hKey);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegQueryValueEx(IntPtr hKey, string valueName, IntPtr reserved, out uint type,
            byte[] data, ref int dataSize);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegSetValueEx(IntPtr hKey, string valueName, uint reserved, uint type, byte[] data, int dataSize);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegDeleteValue(IntPtr hKey, string valueName);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegEnumValue(IntPtr hKey, int index, StringBuilder valueName, ref int valueNameLength,
            IntPtr reserved, out uint type, byte[] data, ref int dataSize);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegEnumKeyEx(IntPtr hKey, int index, StringBuilder name, ref int nameLength,
            IntPtr reserved, StringBuilder className, IntPtr classLength, out long lastWriteTime);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegQueryInfoKey(IntPtr hKey, StringBuilder className, ref int classLength, IntPtr reserved,
            out int subKeys, out int maxSubKeyLength, out int maxClassLength, out int values, out int maxValueNameLength,
            out int maxValueLength, out int securityDescriptorLength, out long lastWriteTime);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegDeleteKey(IntPtr hKey, string subKey);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegDeleteTree(IntPtr hKey, string subKey);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegSaveKey(IntPtr hKey, string file, IntPtr securityAttributes);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegRestoreKey(IntPtr hKey, string file, uint flags);

        [DllImport("advapi32.dll")]
        private static extern int RegGetKeySecurity(IntPtr hKey, uint securityInformation, byte[] securityDescriptor, ref int size);

        [DllImport("advapi32.dll")]
        private static extern int RegSetKeySecurity(IntPtr hKey, uint securityInformation, byte[] securityDescriptor);
    }
}
