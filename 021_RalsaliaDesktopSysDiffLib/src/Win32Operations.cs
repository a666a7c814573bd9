/*
 * Wraps two Win32 calls: creating a directory symbolic link, and reading a registry value's raw
 * bytes through the key's native handle into one shared 1 MB static buffer.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Ralsalia.Desktop.SysDiffLib
{
    class Win32Operations
    {
        /// <summary>
        /// GetRawRegistryValue returns this array itself, so callers must copy the first
        /// contentSize bytes before the next read overwrites them.
        /// </summary>
        private static readonly byte[] bigBuffer = new byte[1048576];

        public static void CreateDirectorySymbolicLink(string junctionPath, string targetPath)
        {
            const uint symbolicLinkFlagDirectory = 1;
            // Flag 1 makes this a directory link; a false return becomes an exception naming both
            // paths.
            bool success = Win32Api.CreateSymbolicLinkW(junctionPath, targetPath, symbolicLinkFlagDirectory);
            if (!success)
            {
                throw new Win32Exception("Failed to create directory symbolic link: {0} -> {1}", junctionPath, targetPath);
            }
        }

        private static IntPtr GetRegistryKeyInternalHandle(RegistryKey registryKey)
        {
            Type type = typeof(RegistryKey);
            FieldInfo fieldInfo = type.GetField("hkey", BindingFlags.NonPublic | BindingFlags.Instance);
            SafeHandle safeHandle = (SafeHandle)fieldInfo.GetValue(registryKey);
            return safeHandle.DangerousGetHandle();
        }

        public static void GetRawRegistryValue( RegistryKey key, String valueName, out byte[] content, out int contentSize )
        {
            IntPtr handle = GetRegistryKeyInternalHandle(key);

            uint dataType = 0;
            uint bigBufferSize = (uint)bigBuffer.Length;
            { // Try with a big buffer for our purposes
                // bigBufferSize goes in as the capacity and comes back as the bytes written; any
                // nonzero code, including a value over 1 MB, throws.
                int err = Win32Api.RegQueryValueExW(handle, valueName, IntPtr.Zero, ref dataType, bigBuffer, ref bigBufferSize );
                if( err != 0 ) // failure
                    throw new Win32Exception("RegQueryValueExW {0} {1}", key.Name, valueName);
            }
            contentSize = (int)bigBufferSize;
            content = bigBuffer;
        }
    }
}
