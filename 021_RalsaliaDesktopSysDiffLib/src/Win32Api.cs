using System;
using System.Runtime.InteropServices;

namespace Ralsalia.Desktop.SysDiffLib
{
    /// <summary>
    /// The Windows calls Win32Operations makes.
    /// </summary>
    internal static class Win32Api
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool CreateSymbolicLinkW(string lpSymlinkFileName, string lpTargetFileName, uint dwFlags);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int RegQueryValueExW(IntPtr hKey, string lpValueName, IntPtr lpReserved, ref uint lpType, byte[] lpData, ref uint lpcbData);
    }
}
