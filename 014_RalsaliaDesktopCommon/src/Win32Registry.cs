/*
 * Turns registry calls made through an IWin32Api instance into methods that hand back results
 * directly and throw on failure. A nonzero status becomes a Win32Exception, except on RegOpenKey's
 * NT-status path, where it becomes an NtException. Both throw helpers call CheckQuitEvent on the
 * quit event before throwing. Handles come out of RegCreateKey or RegOpenKey and go back through
 * RegCloseKey, which only logs failures. Name and class buffers are allocated here at fixed sizes.
 */
using System;
using System.ComponentModel;
using System.Text;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Win32Interop;

namespace Ralsalia.Desktop.Common {
  public class Win32Registry : IWin32Registry {
    private readonly IWin32Api win32 = T.Self.GetWin32Api();

    /// <summary>
    /// Checks for file existense because RegLoadKey bugs when supplied with non-existent hives
    /// </summary>
    private readonly IWin32FileSystem win32FileSystem = T.Self.GetWin32FileSystem();

    /// <summary>
    /// Static, so every instance shares one logger.
    /// </summary>
    private static readonly ILogger logger = LogFactory.GetLogger(typeof(Win32Registry));

    /// <summary>
    /// The existence check runs before the native load, so a missing hive file is logged with its
    /// target subkey and reported without RegLoadKey ever being called.
    /// </summary>
    public void RegLoadKey(IntPtr hKey, String lpSubKey, String lpFile)
    {
      if (!win32FileSystem.FileExists(lpFile))
      {
        logger.WarnFormat("Attempted to load a non-existent hive [{0}] at subkey [{1}]", lpFile, lpSubKey);
        throw new Win32Exception();
      }

      int ret = win32.RegLoadKey(hKey, lpSubKey, lpFile);
      if (ret != 0)
      {
        ThrowWin32Exception(ret);
      }
    }

    public void RegUnLoadKey(IntPtr hKey, String lpSubKey) {
      int ret = win32.RegUnLoadKey(hKey, lpSubKey);
      if (ret != 0) {
        ThrowWin32Exception(ret);
      }
    }

    public void RegFlushKey(IntPtr hKey) {
      int ret = win32.RegFlushKey(hKey);
      if (ret != 0) {
        ThrowWin32Exception(ret);
      }
    }

    /// <summary>
    /// No class, security attributes or disposition pointer are passed, so the caller cannot tell
    /// whether the key was created or already existed; the returned handle belongs to the caller
    /// and is released through RegCloseKey.
    /// </summary>
    public IntPtr RegCreateKey(IntPtr hKey, String lpSubKey, Win32Defs.RegOption options, Win32Defs.RegSAM desiredAccess) {
      String lpClass = null;
      IntPtr lpSecurityAttributes = IntPtr.Zero;
      IntPtr lpdwDisposition = IntPtr.Zero;
      IntPtr phkResult;

      int ret = win32.RegCreateKeyEx(hKey, lpSubKey, 0, lpClass, options, desiredAccess, lpSecurityAttributes, out phkResult, lpdwDisposition);
      if (ret != 0) {
          ThrowWin32Exception(ret);
      }
      return phkResult;
    }

    /// <summary>
    /// Same as the overload above, except that the caller supplies the class string.
    /// </summary>
    public IntPtr RegCreateKey(IntPtr hKey, String lpSubKey, String className, Win32Defs.RegOption options, Win32Defs.RegSAM desiredAccess) {
      IntPtr lpSecurityAttributes = IntPtr.Zero;
      IntPtr lpdwDisposition = IntPtr.Zero;
      IntPtr phkResult;

      int ret = win32.RegCreateKeyEx(hKey, lpSubKey, 0, className, options, desiredAccess, lpSecurityAttributes, out phkResult, lpdwDisposition);
      if (ret != 0) {
          ThrowWin32Exception(ret);
      }
      return phkResult;
    }

    /// <summary>
    /// Returns false only when the key does not exist; any other nonzero NT status, apart from
    /// access denied, becomes an NtException.
    /// </summary>
    public Boolean RegOpenKey(IntPtr hKey, String lpSubKey, Win32Defs.RegSAM desiredAccess, out IntPtr handle) {
      uint ret = T.Self.OpenRegistryKey(hKey, lpSubKey, true, desiredAccess, out handle);
      switch (ret)
      {
        case 0xC0000022: // STATUS_ACCESS_DENIED
          // On access denied the key is reached again through RegCreateKeyEx with backup-restore
          // and open-link options, which opens the key when it exists and creates it otherwise; a
          // failure there throws a Win32Exception instead.
          handle = RegCreateKey(hKey, lpSubKey, Win32Defs.RegOption.BACKUP_RESTORE | Win32Defs.RegOption.OPEN_LINK, desiredAccess);
          return true;

        case 0xC0000034: // STATUS_OBJECT_NAME_NOT_FOUND
          return false;
      }

      if (ret != 0) {
        ThrowNtException(ret);
      }
      return true;
    }

    public void RegQueryInfoKey(IntPtr hkey, out int numSubKeys, out int numValues, out String classString) {
      // The class buffer holds 255 characters; cch passes that capacity in and the API updates it.
      StringBuilder cl = new StringBuilder(255);
      uint cch = (uint)cl.Capacity;
      IntPtr lpReserved = IntPtr.Zero;
      IntPtr lpcSubKeys = IntPtr.Zero;
      IntPtr lpcbMaxSubKeyLen = IntPtr.Zero;
      IntPtr lpcbMaxClassLen = IntPtr.Zero;
      IntPtr lpcValues = IntPtr.Zero;
      IntPtr lpcbMaxValueNameLen = IntPtr.Zero;
      IntPtr lpcbMaxValueLen = IntPtr.Zero;
      uint lpcSubKeysUint, lpcValuesUint;

      int ret = win32.RegQueryInfoKey(hkey, cl, ref cch, lpReserved, out lpcSubKeysUint, lpcSubKeys, lpcbMaxSubKeyLen, out lpcValuesUint, lpcbMaxClassLen, lpcValues, lpcbMaxValueNameLen, lpcbMaxValueLen);
      if (ret != 0) {
          ThrowWin32Exception(ret);
      }

      classString = cl.ToString();
      // Only the subkey and value counts are read back, and the unsigned counts are cast to int.
      numSubKeys = (int)lpcSubKeysUint;
      numValues = (int)lpcValuesUint;
    }

    /// <summary>
    /// Close failures are only logged with the key's path and never thrown, so closing in cleanup
    /// code cannot replace an exception already in flight.
    /// </summary>
    public void RegCloseKey(IntPtr hKey) {
      int ret = win32.RegCloseKey(hKey);
      if (ret != 0) {
        logger.WarnFormat("RegCloseKey: failed to close key {0}, error: {1}", win32.GetRegKeyPath(hKey), ret);
      }
    }

    /// <summary>
    /// A null data pointer with a zero size asks only for metadata: the API fills in the name, the
    /// type and the data size in bytes, which can then size a buffer for RegQueryValue.
    /// </summary>
    public void RegEnumValue(IntPtr hKey, uint index, out string valueName, out uint type, out uint dataSize) {
      StringBuilder lpValueName = new StringBuilder(Win32Defs.MAX_VALUE_NAME);
      uint lpcbValueName = Win32Defs.MAX_VALUE_NAME;
      IntPtr lpReserved = IntPtr.Zero;
      IntPtr lpData = IntPtr.Zero;
      uint lpcbDataSize = 0;

      int ret = win32.RegEnumValue(hKey, index, lpValueName, ref lpcbValueName, lpReserved, out type, lpData, ref lpcbDataSize);
      if (ret != 0) {
        ThrowWin32Exception(ret);
      }

      dataSize = lpcbDataSize;
      valueName = lpValueName.ToString();
    }

    /// <summary>
    /// lpData must already hold at least lpcbData bytes; the size is passed by value, so the number
    /// of bytes actually written is not returned.
    /// </summary>
    public void RegQueryValue(IntPtr hKey, String lpValueName, byte[] lpData, uint lpcbData) {
      IntPtr reserved = IntPtr.Zero;
      uint type = 0;
      int ret = win32.RegQueryValueEx(hKey, lpValueName, reserved, ref type, lpData, ref lpcbData);
      if (ret != 0) {
        ThrowWin32Exception(ret);
      }
    }

    /// <summary>
    /// A null buffer with cbData of 0 reports the value's type and required size without reading
    /// any data; a REG_DWORD value, for example, yields dataSize 4.
    /// </summary>
    public void RegQueryValue(IntPtr hKey, String lpValueName, out uint type, out uint dataSize) {
      IntPtr reserved = IntPtr.Zero;
      uint resultType = 0;

      uint cbData = 0;
      int ret = win32.RegQueryValueEx(hKey, lpValueName, reserved, ref resultType, null, ref cbData);
      // A missing value becomes NoSuchValueException rather than a Win32Exception, so callers can
      // tell absence apart from other failures.
      if (ret == Win32Error.FileNotFound) {
        throw new NoSuchValueException();
      }

      if (ret != 0) {
        ThrowWin32Exception(ret);
      }

      dataSize = cbData;
      type = resultType;
    }

    public void RegSetValue(IntPtr hKey, String lpValueName, uint type, byte[] lpData, uint cbData) {
      int ret = win32.RegSetValueEx(hKey, lpValueName, 0, type, lpData, cbData);
      if(ret != 0) {
        ThrowWin32Exception(ret);
      }
    }

    /// <summary>
    /// This method and the two delete methods below ignore the API's return value, so none of them
    /// throws on failure.
    /// </summary>
    public void NtDeleteKey(IntPtr key) {
      win32.NtDeleteKey(key);
    }

    public void RegDeleteValue(IntPtr hKey, String lpValueName) {
      win32.RegDeleteValue(hKey, lpValueName);
    }

    public void RegDeleteKey(IntPtr hKey, String lpSubKeyName) {
      win32.RegDeleteKey(hKey, lpSubKeyName);
    }

    public void RegSetKeySecurity(IntPtr hKey, Win32Defs.SECURITY_INFORMATION SecurityInfo, IntPtr pSecurityDescriptor) {
      int ret = win32.RegSetKeySecurity(hKey, SecurityInfo, pSecurityDescriptor);
      if (ret != 0) {
        ThrowWin32Exception(ret);
      }
    }

    /// <summary>
    /// The name buffer holds 255 characters, and neither the class string nor the last-write time
    /// is requested. An index past the last subkey returns a nonzero status (no more items) and
    /// therefore throws, so enumeration loops end on that exception or on a count taken from
    /// RegQueryInfoKey.
    /// </summary>
    public void RegEnumKey(IntPtr hkey, uint index, out string name) {
      IntPtr Reserved = IntPtr.Zero;
      IntPtr ClassString = IntPtr.Zero;
      IntPtr LastWriteTime = IntPtr.Zero;
      IntPtr lpcbClassStringNull = IntPtr.Zero;

      StringBuilder lpName = new StringBuilder(255);
      uint cchName = (uint)lpName.Capacity;

      var ret = win32.RegEnumKeyEx(hkey, index, lpName, ref cchName, Reserved, ClassString, lpcbClassStringNull, LastWriteTime);
      if (ret != 0) {
        ThrowWin32Exception(ret);
      }

      name = lpName.ToString();
    }

    public void RegReplaceKey(IntPtr hKey, string lpSubKey, string lpNewFile, string lpOldFile)
    {
      var ret = win32.RegReplaceKey(hKey, lpSubKey, lpNewFile, lpOldFile);
      if (ret != 0) {
        ThrowWin32Exception(ret);
      }
    }

    public void RegSaveKeyEx(IntPtr hKey, string lpFile, IntPtr lpSecurityAttributes, int Flags)
    {
      var ret = win32.RegSaveKeyEx(hKey, lpFile, lpSecurityAttributes, Flags);
      if (ret != 0) {
        ThrowWin32Exception(ret);
      }
    }

    public void RegRestoreKey(IntPtr hKey, string lpFile, int flags)
    {
      var ret = win32.RegRestoreKey(hKey, lpFile, flags);
      if (ret != 0) {
        ThrowWin32Exception(ret);
      }
    }

    void ThrowWin32Exception(int errorCode) {
      T.Self.GetQuitEvent().CheckQuitEvent();
      throw new Win32Exception(errorCode);
    }

    void ThrowNtException(uint ntStatus) {
      T.Self.GetQuitEvent().CheckQuitEvent();
      throw new NtException(ntStatus);
    }
  }
}
