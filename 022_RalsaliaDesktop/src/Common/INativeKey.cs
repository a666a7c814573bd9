using System;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Common
{
    /// <summary>
    /// A wrapper over a native registry key handle. Dispose releases the handle.
    /// </summary>
    public interface INativeKey :
        IDisposable,
        IRegistryKeyValueEditor
    {
        bool IsSymbolicLink();
        /// <summary>
        /// i is a zero-based value index, bounded by NumValues.
        /// </summary>
        NativeRegistryValue GetValue(int i);

        string GetSubKeyName(int i);

        string[] GetSubKeyNames();

        string[] GetValueNames();

        INativeKey CreateSubKey(String subKeyName, Win32Defs.RegSAM desiredAccess);

        INativeKey CreateSubKey(String subKeyName, String className, Win32Defs.RegSAM desiredAccess);

        /// <summary>
        /// Creates a symbolic link key. Check IsSymbolicLink to tell link keys apart.
        /// </summary>
        INativeKey CreateRegistryLink(String subKeyName);

        INativeKey CreateVolatileRegistryLinkWithTarget(String subKeyName, String targetPath);

        /// <summary>
        /// creates a new managed native key associated with the subKeyName
        /// </summary>
        /// <param name="subKeyName">the sub key relative name</param>
        /// <param name="desiredAccess">the desired used access to the subkey</param>
        INativeKey OpenSubKey(String subKeyName, Ralsalia.Desktop.Common.Win32Defs.RegSAM desiredAccess);

        void DeleteSubKey(String subKeyName);

        /// <summary>
        /// A softer variant of DeleteSubKey.
        /// </summary>
        void GentlyDeleteSubKey(String subKeyName);

        void SaveToFile(String path);

        void RestoreFromFile(String filePath);

        int NumSubKeys { get; }

        int NumValues { get; }

        String ClassString { get; }

        /// <summary>
        /// The raw security descriptor bytes of the key.
        /// </summary>
        Byte[] GetSecurityBuffer();

        void SetSecurityBuffer(Byte[] securityBuffer);

        void CopySecurity(INativeKey source);

        /// <summary>
        /// Returns safely the object name
        /// </summary>
        /// <returns>The object name or empty string if key is closed</returns>
        String SafeObjectName();

        /// <summary>
        /// The raw handle. It becomes invalid once the key is disposed.
        /// </summary>
        IntPtr UnsafeHandle { get; }
    }
}
