/*
 * Wraps registry calls as void or value-returning methods instead of IWin32Api's raw error codes;
 * RegOpenKey alone reports a missing key through its bool result. Handles from RegCreateKey and
 * RegOpenKey must be released with RegCloseKey.
 */
#region

using System;
using System.Security.AccessControl;

#endregion

namespace Ralsalia.Desktop.Common
{
	public interface IWin32Registry
	{
		/// <summary>
		/// Loading and unloading a hive file requires the process to hold SeRestorePrivilege and
		/// SeBackupPrivilege, which IWin32PrivilegeWrapper can enable.
		/// </summary>
		void RegLoadKey(IntPtr hKey, String lpSubKey, String lpFile);

		void RegUnLoadKey(IntPtr hKey, String lpSubKey);

		void RegFlushKey(IntPtr hKey);

		IntPtr RegCreateKey(IntPtr hKey, String lpSubKey, Win32Defs.RegOption options,
			Win32Defs.RegSAM desiredAccess);

		IntPtr RegCreateKey(IntPtr hKey, String lpSubKey, string className,
			Win32Defs.RegOption options, Win32Defs.RegSAM desiredAccess);

		bool RegOpenKey(IntPtr hKey, String lpSubKey, Win32Defs.RegSAM desiredAccess, out IntPtr handle);

		void RegQueryInfoKey(IntPtr hkey, out int numSubKeys, out int numValues, out string classString);
		
		void RegCloseKey(IntPtr hKey);

		void NtDeleteKey(IntPtr hKey);

		void RegEnumValue(IntPtr hKey, UInt32 index, out string valueName, out UInt32 type, out UInt32 dataSize);

		void RegQueryValue(IntPtr hKey, String lpValueName, byte[] lpData, UInt32 lpcbData);

		/// <summary>
		/// Reading a value takes two steps: this overload gets its type and size in bytes, then the
		/// byte[] overload reads into a buffer of that size.
		/// </summary>
		void RegQueryValue(IntPtr hKey, String lpValueName, out UInt32 type, out UInt32 dataSize);

		void RegSetValue(IntPtr hKey, String lpValueName, UInt32 type, Byte[] lpData, UInt32 cbData);

		void RegDeleteValue(IntPtr hKey, String lpValueName);

		void RegDeleteKey(IntPtr hKey, String lpSubKeyName);

		void RegSetKeySecurity(IntPtr hKey, Win32Defs.SECURITY_INFORMATION SecurityInfo, IntPtr pSecurityDescriptor);

		void RegEnumKey(IntPtr hkey, UInt32 index, out String name);

		void RegReplaceKey(IntPtr hKey, String lpSubKey, String lpNewFile, String lpOldFile);

		void RegSaveKeyEx(IntPtr hKey, String lpFile, IntPtr lpSecurityAttributes, Int32 Flags);

		void RegRestoreKey(IntPtr hKey, String lpFile, Int32 flags);
	}
}
