using Microsoft.Win32.SafeHandles;
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;
using Ralsalia.Common;
using Ralsalia.Common.Win32Interop;

namespace Ralsalia.Desktop.Common
{
    /// <summary>
    /// The desktop programs' Win32 layer (<see cref="IWin32Api"/>), which their worlds hand out: each
    /// member makes the native call of its name and returns its raw result, so the caller reads the
    /// last error. The declarations are those of 009's Win32Imports and 022's Win32Defs where they
    /// stand, else in <see cref="Imports"/> below. Members that no program calls throw
    /// NotImplementedException.
    /// </summary>
    public partial class Win32Api : IWin32Api
    {
        private const int MAX_COMPUTERNAME_LENGTH = 15;
        private const int KeyNameInformation = 3;

        public SafeFileHandle CreateFile(String lpFileName, UInt32 dwDesiredAccess, UInt32 dwShareMode, IntPtr lpSecurityAttributes, UInt32 dwCreationDisposition, UInt32 dwFlagsAndAttributes, IntPtr hTemplateFile)
        {
            return CreateFileWithoutPrepend(PathPrepender.PrependAbsoluteFilePath(lpFileName), dwDesiredAccess, dwShareMode, lpSecurityAttributes, dwCreationDisposition, dwFlagsAndAttributes, hTemplateFile);
        }

        public SafeFileHandle CreateFileWithoutPrepend(String lpFileName, UInt32 dwDesiredAccess, UInt32 dwShareMode, IntPtr lpSecurityAttributes, UInt32 dwCreationDisposition, UInt32 dwFlagsAndAttributes, IntPtr hTemplateFile)
        {
            IntPtr handle = Win32Imports.CreateFileW(new StringBuilder(lpFileName), (Win32.FileAccess)dwDesiredAccess, (Win32.FileShare)dwShareMode, lpSecurityAttributes,
                (Win32.CreationDisposition)dwCreationDisposition, (Win32.FileAttributes)dwFlagsAndAttributes, hTemplateFile);
            return new SafeFileHandle(handle, true);
        }

        public bool ReadFile(IntPtr hFile, byte[] lpBuffer, UInt32 nNumberOfBytesToRead, out UInt32 lpNumberOfBytesRead, IntPtr lpOverlapped)
        {
            throw new NotImplementedException();
        }

        public bool WriteFile(IntPtr hFile, byte[] lpBuffer, UInt32 nNumberOfBytesToWrite, out UInt32 lpNumberOfBytesWritten, IntPtr lpOverlapped)
        {
            return Imports.WriteFile(hFile, lpBuffer, nNumberOfBytesToWrite, out lpNumberOfBytesWritten, lpOverlapped);
        }

        public bool SetEndOfFile(IntPtr hFile)
        {
            return Win32Imports.SetEndOfFile(hFile);
        }

        public bool SetFilePointerEx(IntPtr hFile, Int64 liDistanceToMove, IntPtr lpNewFilePointer, UInt32 dwMoveMethod)
        {
            return Win32Imports.SetFilePointerEx(hFile, liDistanceToMove, lpNewFilePointer, (Win32.MoveMethod)dwMoveMethod);
        }

        public bool CloseHandle(IntPtr handle)
        {
            return Win32Imports.CloseHandle(handle);
        }

        public IntPtr FindFirstFile(String fileName, out Win32Defs.FileSystemEntryInfo findFileData)
        {
            return Imports.FindFirstFileW(fileName, out findFileData);
        }

        public bool FindNextFile(IntPtr hFindFile, out Win32Defs.FileSystemEntryInfo lpFindFileData)
        {
            return Imports.FindNextFileW(hFindFile, out lpFindFileData);
        }

        public bool FindClose(IntPtr hFindFile)
        {
            return Win32Imports.FindClose(hFindFile);
        }

        public UInt32 GetFileAttributes(String fileName)
        {
            return (UInt32)Win32Imports.GetFileAttributesW(new StringBuilder(fileName));
        }

        public bool SetFileAttributes(String lpFileName, FileAttributes dwFileAttributes)
        {
            return Win32Imports.SetFileAttributesW(new StringBuilder(lpFileName), (Win32.FileAttributes)dwFileAttributes);
        }

        public bool GetFileSizeEx(IntPtr hFile, out Int64 lpFileSize)
        {
            return Win32Imports.GetFileSizeEx(hFile, out lpFileSize);
        }

        public bool CopyFile(String lpExistingFileName, String lpNewFileName, bool failIfExists)
        {
            return Win32Imports.CopyFileW(new StringBuilder(lpExistingFileName), new StringBuilder(lpNewFileName), failIfExists);
        }

        public bool CreateDirectory(String lpPathName, IntPtr lpSecurityAttributes)
        {
            return Win32Imports.CreateDirectoryW(new StringBuilder(lpPathName), lpSecurityAttributes);
        }

        public bool MoveFileEx(String source, String target, Ralsalia.Common.Win32Interop.Win32.MoveFileFlags flags)
        {
            return Imports.MoveFileExW(source, target, flags);
        }

        public bool DeleteFile(String path)
        {
            return Win32Imports.DeleteFileW(new StringBuilder(path));
        }

        public bool RemoveDirectory(String path)
        {
            return Win32Imports.RemoveDirectoryW(new StringBuilder(path));
        }

        public UInt32 FilterConnectCommunicationPort(string lpPortName, UInt32 dwOptions, IntPtr ptr, UInt32 wSizeOfContext, IntPtr lpSecurityAttributes, out IntPtr port)
        {
            return Imports.FilterConnectCommunicationPort(lpPortName, dwOptions, ptr, (UInt16)wSizeOfContext, lpSecurityAttributes, out port);
        }

        public UInt32 FilterGetMessage(IntPtr hPort, byte[] outBuffer)
        {
            return Imports.FilterGetMessage(hPort, outBuffer, (UInt32)outBuffer.Length, IntPtr.Zero);
        }

        public UInt32 FilterSendMessage(IntPtr port, byte[] inBuffer, byte[] outBuffer, out int outBufferSize)
        {
            UInt32 bytesReturned;
            UInt32 result = Imports.FilterSendMessage(port, inBuffer, (UInt32)inBuffer.Length, outBuffer, (UInt32)outBuffer.Length, out bytesReturned);
            outBufferSize = (int)bytesReturned;
            return result;
        }

        public UInt32 FilterLoad(string lpFilterName)
        {
            return Imports.FilterLoad(lpFilterName);
        }

        public UInt32 FilterUnLoad(string lpFilterName)
        {
            throw new NotImplementedException();
        }

        public UInt32 FilterAttach(string lpFilterName, String lpVolumeName)
        {
            return Imports.FilterAttach(lpFilterName, lpVolumeName, null, 0, null);
        }

        public UInt32 QueryDosDevice(string lpDeviceName, StringBuilder lpTargetPath, UInt32 ucchMax)
        {
            return Imports.QueryDosDeviceW(lpDeviceName, lpTargetPath, ucchMax);
        }

        public bool DeleteVolumeMountPoint(char volumeLetter)
        {
            throw new NotImplementedException();
        }

        public bool SetVolumeMountPoint(char newVolumeLetter, string volumeGuidPath)
        {
            throw new NotImplementedException();
        }

        public bool GetVolumeNameForVolumeMountPoint(Char volumeLetter, StringBuilder volumeGuidPath)
        {
            throw new NotImplementedException();
        }

        public bool OpenProcessToken(IntPtr ProcessHandle, UInt32 DesiredAccess, out IntPtr TokenHandle)
        {
            throw new NotImplementedException();
        }

        public IntPtr GetCurrentProcess()
        {
            throw new NotImplementedException();
        }

        public bool LookupPrivilegeValue(string lpSystemName, string lpName, out Win32Defs.LUID lpLuid)
        {
            throw new NotImplementedException();
        }

        public bool AdjustTokenPrivileges( IntPtr TokenHandle, bool DisableAllPrivileges, ref Win32Defs.TOKEN_PRIVILEGES NewState, UInt32 BufferLength, IntPtr PreviousState, IntPtr ReturnLength)
        {
            throw new NotImplementedException();
        }

        public IntPtr SendMessage(IntPtr hWnd, UInt32 Msg, IntPtr wParam, IntPtr lParam)
        {
            return Imports.SendMessageW(hWnd, Msg, wParam, lParam);
        }

        public UInt32 RegisterWindowMessage(string lpString)
        {
            return Imports.RegisterWindowMessageW(lpString);
        }

        public bool ExitWindowsEx(UInt32 flags, Win32Defs.REASON_FLAGS reason)
        {
            throw new NotImplementedException();
        }

        public bool InitiateSystemShutdownEx(string lpMachineName, string lpMessage, UInt32 dwTimeout, bool bForceAppsClosed, bool bRebootAfterShutdown, Win32Defs.REASON_FLAGS reason)
        {
            return Imports.InitiateSystemShutdownExW(lpMachineName, lpMessage, dwTimeout, bForceAppsClosed, bRebootAfterShutdown, reason);
        }

        public int RegReplaceKey(IntPtr hKey, String lpSubKey, String lpNewFile, String lpOldFile)
        {
            return Imports.RegReplaceKeyW(hKey, lpSubKey, lpNewFile, lpOldFile);
        }

        public int RegSaveKeyEx(IntPtr hKey, String lpFile, IntPtr lpSecurityAttributes, Int32 Flags)
        {
            return Imports.RegSaveKeyExW(hKey, lpFile, lpSecurityAttributes, Flags);
        }

        public int RegRestoreKey(IntPtr hKey, String lpFile, Int32 flags)
        {
            return Imports.RegRestoreKeyW(hKey, lpFile, flags);
        }

        public int RegLoadKey(IntPtr hKey, String lpSubKey, String lpFile)
        {
            return Imports.RegLoadKeyW(hKey, lpSubKey, lpFile);
        }

        public int RegUnLoadKey(IntPtr hKey, String lpSubKey)
        {
            return Imports.RegUnLoadKeyW(hKey, lpSubKey);
        }

        public int RegFlushKey(IntPtr hKey)
        {
            return Imports.RegFlushKey(hKey);
        }

        public int RegQueryValueEx(IntPtr hKey, string lpValueName, IntPtr lpReserved, ref UInt32 lpType, byte[] lpData, ref UInt32 lpcbData)
        {
            return Imports.RegQueryValueExW(hKey, lpValueName, lpReserved, ref lpType, lpData, ref lpcbData);
        }

        public int RegQueryInfoKey( IntPtr hkey, StringBuilder lpClass, ref UInt32 lpcbClass, IntPtr lpReserved, out UInt32 lpcSubKeys, IntPtr lpcbMaxSubKeyLen, IntPtr lpcbMaxClassLen, out UInt32 lpcValues, IntPtr lpcbMaxValueNameLen, IntPtr lpcbMaxValueLen, IntPtr lpcbSecurityDescriptor, IntPtr lpftLastWriteTime)
        {
            return Imports.RegQueryInfoKeyW(hkey, lpClass, ref lpcbClass, lpReserved, out lpcSubKeys, lpcbMaxSubKeyLen, lpcbMaxClassLen, out lpcValues,
                lpcbMaxValueNameLen, lpcbMaxValueLen, lpcbSecurityDescriptor, lpftLastWriteTime);
        }

        public int RegEnumKeyEx( IntPtr hkey, UInt32 index, StringBuilder lpName, ref UInt32 lpcbName, IntPtr reserved, IntPtr lpClass, IntPtr lpcbClass, IntPtr lpftLastWriteTime)
        {
            return Imports.RegEnumKeyExW(hkey, index, lpName, ref lpcbName, reserved, lpClass, lpcbClass, lpftLastWriteTime);
        }

        public int RegEnumValue( IntPtr hKey, UInt32 dwIndex, StringBuilder lpValueName, ref UInt32 lpcValueName, IntPtr lpReserved, out UInt32 lpType, IntPtr lpData, ref UInt32 lpcbData)
        {
            return Imports.RegEnumValueW(hKey, dwIndex, lpValueName, ref lpcValueName, lpReserved, out lpType, lpData, ref lpcbData);
        }

        public int RegCreateKeyEx(IntPtr hKey, String lpSubKey, UInt32 Reserved, string lpClass, Win32Defs.RegOption dwOptions, Win32Defs.RegSAM samDesired, IntPtr lpSecurityAttributes, out IntPtr phkResult, IntPtr lpdwDisposition)
        {
            return Imports.RegCreateKeyExW(hKey, lpSubKey, Reserved, lpClass, dwOptions, samDesired, lpSecurityAttributes, out phkResult, lpdwDisposition);
        }

        public int RegOpenKeyEx(IntPtr hKey, String subKey, Win32Defs.RegOption options, Win32Defs.RegSAM sam, out IntPtr phkResult)
        {
            throw new NotImplementedException();
        }

        public int RegCloseKey(IntPtr hKey)
        {
            return Imports.RegCloseKey(hKey);
        }

        public int RegSetValueEx(IntPtr hKey, String lpValueName, UInt32 Reserved, UInt32 dwType, Byte[] lpData, UInt32 cbData)
        {
            return Imports.RegSetValueExW(hKey, lpValueName, Reserved, dwType, lpData, cbData);
        }

        public int RegDeleteValue(IntPtr hKey, string lpValueName)
        {
            return Imports.RegDeleteValueW(hKey, lpValueName);
        }

        public int RegDeleteKey(IntPtr hKey, string lpSubKeyName)
        {
            return Imports.RegDeleteKeyW(hKey, lpSubKeyName);
        }

        public int NtDeleteKey(IntPtr hKey)
        {
            return (int)Imports.NtDeleteKey(hKey);
        }

        public int RegSetKeySecurity(IntPtr hKey, Win32Defs.SECURITY_INFORMATION SecurityInfo, IntPtr pSecurityDescriptor)
        {
            return Imports.RegSetKeySecurity(hKey, SecurityInfo, pSecurityDescriptor);
        }

        public string GetRegKeyPath(IntPtr hKey)
        {
            // KEY_NAME_INFORMATION: the name's length in bytes, then the name ("\REGISTRY\MACHINE\...").
            // The first call only learns the size; a key that cannot be queried gives null.
            UInt32 size;
            Imports.NtQueryKey(hKey, KeyNameInformation, null, 0, out size);
            byte[] information = new byte[size];
            if (size < sizeof(UInt32) || Imports.NtQueryKey(hKey, KeyNameInformation, information, size, out size) != Win32.STATUS_SUCCESS)
            {
                return null;
            }

            return Encoding.Unicode.GetString(information, sizeof(UInt32), BitConverter.ToInt32(information, 0));
        }

        public bool GetFileTime(SafeFileHandle handle, out FILETIME lpCreationTime, out FILETIME lpLastAccessTime, out FILETIME lpLastWriteTime)
        {
            return Win32Imports.GetFileTime(handle.DangerousGetHandle(), out lpCreationTime, out lpLastAccessTime, out lpLastWriteTime);
        }

        public bool SetFileTime(SafeFileHandle fileHandle, ref FILETIME lpCreationTime, IntPtr lpLastAccessTime, ref FILETIME lpLastWriteTime)
        {
            return Imports.SetFileTime(fileHandle, ref lpCreationTime, lpLastAccessTime, ref lpLastWriteTime);
        }

        public UInt32 GetShortPathName(string longFileName, StringBuilder shortFileName, UInt32 maxShortFileName)
        {
            throw new NotImplementedException();
        }

        public UInt32 NtQueryInformationFile( IntPtr FileHandle, ref Win32Defs.IO_STATUS_BLOCK IoStatusBlock, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray, SizeParamIndex = 3)] Byte[] FileInformation, UInt32 Length, Win32Defs.FILE_INFORMATION_CLASS FileInformationClass)
        {
            return Imports.NtQueryInformationFile(FileHandle, ref IoStatusBlock, FileInformation, Length, FileInformationClass);
        }

        public bool SetFileShortName(IntPtr hFile, string lpShortName)
        {
            throw new NotImplementedException();
        }

        public bool GetFileInformationByHandle(IntPtr hFile, out Win32Defs.BY_HANDLE_FILE_INFORMATION lpFileInformation)
        {
            return Imports.GetFileInformationByHandle(hFile, out lpFileInformation);
        }

        public int SHGetFolderPath(IntPtr hwndOwner, int nFolder, IntPtr hToken, UInt32 dwFlags, StringBuilder pszPath)
        {
            return Imports.SHGetFolderPathW(hwndOwner, nFolder, hToken, dwFlags, pszPath);
        }

        public void I_CryptCatAdminMigrateToNewCatDB()
        {
            throw new NotImplementedException();
        }

        public void Initpki_DllRegisterServer()
        {
            Imports.Initpki_DllRegisterServer();
        }

        public int CoInitializeSecurity(IntPtr pVoid, int cAuthSvc, IntPtr asAuthSvc, IntPtr pReserved1, Win32Defs.RpcAuthnLevel level, Win32Defs.RpcImpLevel impers, IntPtr pAuthList, Win32Defs.EoAuthnCap dwCapabilities, IntPtr pReserved3)
        {
            throw new NotImplementedException();
        }

        public bool CreateSymbolicLink(string symLink, string target, UInt32 flags)
        {
            return Imports.CreateSymbolicLinkW(symLink, target, flags);
        }

        public UInt32 NetJoinDomain(string server, string domain, string accountOU, string account, string password, UInt32 joinOptions)
        {
            return Imports.NetJoinDomain(server, domain, accountOU, account, password, joinOptions);
        }

        public UInt32 NetUnjoinDomain(string server, string account, string password, UInt32 unjoinOptions)
        {
            return Imports.NetUnjoinDomain(server, account, password, unjoinOptions);
        }

        public UInt32 NetApiBufferFree(IntPtr Buffer)
        {
            throw new NotImplementedException();
        }

        public UInt32 NetGetAnyDCName(string servername, string domainname, out IntPtr dcNameIntPtr)
        {
            throw new NotImplementedException();
        }

        public UInt32 I_NetLogonControl2(string ServerName, UInt32 FunctionCode, UInt32 QueryLevel, ref IntPtr InputData, out IntPtr QueryInformation)
        {
            throw new NotImplementedException();
        }

        public UInt32 NetRenameMachineInDomain(string lpServer, string lpNewMachineName, string lpAccount, string lpPassword, UInt32 fRenameOptions)
        {
            throw new NotImplementedException();
        }

        public int GetSystemMetrics(int nIndex)
        {
            return Imports.GetSystemMetrics(nIndex);
        }

        public UInt32 NetUserAdd(IntPtr server, UInt32 level, ref Win32Defs.USER_INFO_1 userInfo, IntPtr error)
        {
            throw new NotImplementedException();
        }

        public bool CreateProcess( String lpApplicationName, String lpCommandLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, bool bInheritHandles, UInt32 dwCreationFlags, IntPtr lpEnvironment, String lpCurrentDirectory, ref Win32Defs.STARTUPINFO lpStartupInfo, out Win32Defs.PROCESS_INFORMATION lpProcessInformation)
        {
            // CreateProcessW may write into the command line, so it gets a buffer of its own.
            StringBuilder commandLine = lpCommandLine == null ? null : new StringBuilder(lpCommandLine);
            return Imports.CreateProcessW(lpApplicationName, commandLine, lpProcessAttributes, lpThreadAttributes, bInheritHandles, dwCreationFlags,
                lpEnvironment, lpCurrentDirectory, ref lpStartupInfo, out lpProcessInformation);
        }

        public UInt32 ResumeThread(IntPtr hThread)
        {
            return Imports.ResumeThread(hThread);
        }

        public UInt32 WaitForSingleObject(IntPtr hHandle, UInt32 dwMilliseconds)
        {
            return Win32Imports.WaitForSingleObject(hHandle, dwMilliseconds);
        }

        public bool GetExitCodeProcess(IntPtr hProcess, out UInt32 lpExitCode)
        {
            return Imports.GetExitCodeProcess(hProcess, out lpExitCode);
        }

        public IntPtr FindFirstFileName(string fileName, int flags, ref UInt32 stringLength, StringBuilder linkName)
        {
            throw new NotImplementedException();
        }

        public bool FindNextFileName(IntPtr handle, ref UInt32 stringLength, StringBuilder linkName)
        {
            throw new NotImplementedException();
        }

        public Win32Defs.EXECUTION_STATE SetThreadExecutionState(Win32Defs.EXECUTION_STATE esFlags)
        {
            return Imports.SetThreadExecutionState(esFlags);
        }

        public bool EncryptFile(string path)
        {
            return Imports.EncryptFileW(path);
        }

        public bool DecryptFile(string path)
        {
            return Imports.DecryptFileW(path, 0);
        }

        public int GetFirmwareEnvironmentVariable(string name, Guid guid, [System.Runtime.InteropServices.Out] byte[] buffer, out UInt32 bytesCount)
        {
            bytesCount = Imports.GetFirmwareEnvironmentVariableW(name, guid.ToString("B"), buffer, buffer == null ? 0u : (UInt32)buffer.Length);
            return bytesCount == 0 ? Marshal.GetLastWin32Error() : 0;
        }

        public bool SetPriorityClassForThisProcess(Win32Defs.Win32PriorityClass priorityClass)
        {
            return Imports.SetPriorityClass(Win32Defs.GetCurrentProcess(), (UInt32)priorityClass);
        }

        public UInt32 NetRequestOfflineDomainJoin(string domainJoinBlob, UInt32 dwOptions, string lpWindowsPath)
        {
            // The blob is the provisioning data in its text form, base64 of the binary form the call takes.
            byte[] provisionData = Convert.FromBase64String(domainJoinBlob);
            return Imports.NetRequestOfflineDomainJoin(provisionData, (UInt32)provisionData.Length, dwOptions, lpWindowsPath);
        }

        public UInt32 WaitNoPendingInstallEvents(UInt32 timeOut, out int lastError)
        {
            throw new NotImplementedException();
        }

        public string GetComputerName()
        {
            StringBuilder name = new StringBuilder(MAX_COMPUTERNAME_LENGTH + 1);
            UInt32 size = (UInt32)name.Capacity;
            if (!Imports.GetComputerNameW(name, ref size))
            {
                throw new Win32Exception();
            }

            return name.ToString();
        }

        public bool DeleteService(System.Runtime.InteropServices.SafeHandle handle)
        {
            throw new NotImplementedException();
        }

        public Win32Defs.OSVERSIONINFOEX GetVersionEx()
        {
            Win32Defs.OSVERSIONINFOEX versionInfo = new Win32Defs.OSVERSIONINFOEX();
            versionInfo.dwOSVersionInfoSize = Marshal.SizeOf(typeof(Win32Defs.OSVERSIONINFOEX));
            if (!Imports.GetVersionExW(ref versionInfo))
            {
                throw new Win32Exception();
            }

            return versionInfo;
        }

        public SafeFileHandle NtOpenDirectoryObject(string dirPath, out UInt32 errorCode)
        {
            throw new NotImplementedException();
        }

        public UInt32 NtQueryDirectoryObject(SafeFileHandle directoryHandle, ref UInt32 context, out Win32Defs.OBJECT_DIRECTORY_INFORMATION dirInfo)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// P/Invoke declarations of the calls above that 009's Win32Imports and 022's Win32Defs do
        /// not declare.
        /// </summary>
        private static class Imports
        {
            #region kernel32

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool WriteFile(IntPtr hFile, byte[] lpBuffer, UInt32 nNumberOfBytesToWrite, out UInt32 lpNumberOfBytesWritten, IntPtr lpOverlapped);

            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            public static extern IntPtr FindFirstFileW(string lpFileName, out Win32Defs.FileSystemEntryInfo lpFindFileData);

            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            public static extern bool FindNextFileW(IntPtr hFindFile, out Win32Defs.FileSystemEntryInfo lpFindFileData);

            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            public static extern bool MoveFileExW(string lpExistingFileName, string lpNewFileName, Win32.MoveFileFlags dwFlags);

            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            public static extern UInt32 QueryDosDeviceW(string lpDeviceName, StringBuilder lpTargetPath, UInt32 ucchMax);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool SetFileTime(SafeFileHandle hFile, ref FILETIME lpCreationTime, IntPtr lpLastAccessTime, ref FILETIME lpLastWriteTime);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool GetFileInformationByHandle(IntPtr hFile, out Win32Defs.BY_HANDLE_FILE_INFORMATION lpFileInformation);

            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            [return: MarshalAs(UnmanagedType.I1)]
            public static extern bool CreateSymbolicLinkW(string lpSymlinkFileName, string lpTargetFileName, UInt32 dwFlags);

            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            public static extern bool CreateProcessW(string lpApplicationName, StringBuilder lpCommandLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes,
                bool bInheritHandles, UInt32 dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory,
                ref Win32Defs.STARTUPINFO lpStartupInfo, out Win32Defs.PROCESS_INFORMATION lpProcessInformation);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern UInt32 ResumeThread(IntPtr hThread);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool GetExitCodeProcess(IntPtr hProcess, out UInt32 lpExitCode);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern Win32Defs.EXECUTION_STATE SetThreadExecutionState(Win32Defs.EXECUTION_STATE esFlags);

            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            public static extern UInt32 GetFirmwareEnvironmentVariableW(string lpName, string lpGuid, [Out] byte[] pBuffer, UInt32 nSize);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool SetPriorityClass(IntPtr hProcess, UInt32 dwPriorityClass);

            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            public static extern bool GetComputerNameW(StringBuilder lpBuffer, ref UInt32 nSize);

            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            public static extern bool GetVersionExW(ref Win32Defs.OSVERSIONINFOEX lpVersionInformation);

            #endregion

            #region advapi32

            [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            public static extern bool EncryptFileW(string lpFileName);

            [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            public static extern bool DecryptFileW(string lpFileName, UInt32 dwReserved);

            [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            public static extern bool InitiateSystemShutdownExW(string lpMachineName, string lpMessage, UInt32 dwTimeout, bool bForceAppsClosed,
                bool bRebootAfterShutdown, Win32Defs.REASON_FLAGS dwReason);

            [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
            public static extern int RegReplaceKeyW(IntPtr hKey, string lpSubKey, string lpNewFile, string lpOldFile);

            [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
            public static extern int RegSaveKeyExW(IntPtr hKey, string lpFile, IntPtr lpSecurityAttributes, Int32 Flags);

            [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
            public static extern int RegRestoreKeyW(IntPtr hKey, string lpFile, Int32 dwFlags);

            [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
            public static extern int RegLoadKeyW(IntPtr hKey, string lpSubKey, string lpFile);

            [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
            public static extern int RegUnLoadKeyW(IntPtr hKey, string lpSubKey);

            [DllImport("advapi32.dll")]
            public static extern int RegFlushKey(IntPtr hKey);

            [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
            public static extern int RegQueryValueExW(IntPtr hKey, string lpValueName, IntPtr lpReserved, ref UInt32 lpType, [Out] byte[] lpData, ref UInt32 lpcbData);

            [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
            public static extern int RegQueryInfoKeyW(IntPtr hKey, StringBuilder lpClass, ref UInt32 lpcchClass, IntPtr lpReserved, out UInt32 lpcSubKeys,
                IntPtr lpcbMaxSubKeyLen, IntPtr lpcbMaxClassLen, out UInt32 lpcValues, IntPtr lpcbMaxValueNameLen, IntPtr lpcbMaxValueLen,
                IntPtr lpcbSecurityDescriptor, IntPtr lpftLastWriteTime);

            [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
            public static extern int RegEnumKeyExW(IntPtr hKey, UInt32 dwIndex, StringBuilder lpName, ref UInt32 lpcchName, IntPtr lpReserved,
                IntPtr lpClass, IntPtr lpcchClass, IntPtr lpftLastWriteTime);

            [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
            public static extern int RegEnumValueW(IntPtr hKey, UInt32 dwIndex, StringBuilder lpValueName, ref UInt32 lpcchValueName, IntPtr lpReserved,
                out UInt32 lpType, IntPtr lpData, ref UInt32 lpcbData);

            [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
            public static extern int RegCreateKeyExW(IntPtr hKey, string lpSubKey, UInt32 Reserved, string lpClass, Win32Defs.RegOption dwOptions,
                Win32Defs.RegSAM samDesired, IntPtr lpSecurityAttributes, out IntPtr phkResult, IntPtr lpdwDisposition);

            [DllImport("advapi32.dll")]
            public static extern int RegCloseKey(IntPtr hKey);

            [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
            public static extern int RegSetValueExW(IntPtr hKey, string lpValueName, UInt32 Reserved, UInt32 dwType, byte[] lpData, UInt32 cbData);

            [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
            public static extern int RegDeleteValueW(IntPtr hKey, string lpValueName);

            [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
            public static extern int RegDeleteKeyW(IntPtr hKey, string lpSubKey);

            [DllImport("advapi32.dll")]
            public static extern int RegSetKeySecurity(IntPtr hKey, Win32Defs.SECURITY_INFORMATION SecurityInformation, IntPtr pSecurityDescriptor);

            #endregion

            #region ntdll

            [DllImport("ntdll.dll")]
            public static extern UInt32 NtDeleteKey(IntPtr KeyHandle);

            [DllImport("ntdll.dll")]
            public static extern UInt32 NtQueryKey(IntPtr KeyHandle, int KeyInformationClass, [Out] byte[] KeyInformation, UInt32 Length, out UInt32 ResultLength);

            [DllImport("ntdll.dll")]
            public static extern UInt32 NtQueryInformationFile(IntPtr FileHandle, ref Win32Defs.IO_STATUS_BLOCK IoStatusBlock, [Out] byte[] FileInformation,
                UInt32 Length, Win32Defs.FILE_INFORMATION_CLASS FileInformationClass);

            #endregion

            #region fltlib

            [DllImport("fltlib.dll", CharSet = CharSet.Unicode)]
            public static extern UInt32 FilterConnectCommunicationPort(string lpPortName, UInt32 dwOptions, IntPtr lpContext, UInt16 wSizeOfContext,
                IntPtr lpSecurityAttributes, out IntPtr hPort);

            [DllImport("fltlib.dll")]
            public static extern UInt32 FilterGetMessage(IntPtr hPort, [Out] byte[] lpMessageBuffer, UInt32 dwMessageBufferSize, IntPtr lpOverlapped);

            [DllImport("fltlib.dll")]
            public static extern UInt32 FilterSendMessage(IntPtr hPort, byte[] lpInBuffer, UInt32 dwInBufferSize, [Out] byte[] lpOutBuffer,
                UInt32 dwOutBufferSize, out UInt32 lpBytesReturned);

            [DllImport("fltlib.dll", CharSet = CharSet.Unicode)]
            public static extern UInt32 FilterLoad(string lpFilterName);

            [DllImport("fltlib.dll", CharSet = CharSet.Unicode)]
            public static extern UInt32 FilterAttach(string lpFilterName, string lpVolumeName, string lpInstanceName, UInt32 dwCreatedInstanceNameLength,
                StringBuilder lpCreatedInstanceName);

            #endregion

            #region user32, shell32, initpki

            [DllImport("user32.dll", SetLastError = true)]
            public static extern IntPtr SendMessageW(IntPtr hWnd, UInt32 Msg, IntPtr wParam, IntPtr lParam);

            [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern UInt32 RegisterWindowMessageW(string lpString);

            [DllImport("user32.dll")]
            public static extern int GetSystemMetrics(int nIndex);

            [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
            public static extern int SHGetFolderPathW(IntPtr hwndOwner, int nFolder, IntPtr hToken, UInt32 dwFlags, StringBuilder pszPath);

            /// <summary>
            /// A failed HRESULT is thrown as its exception.
            /// </summary>
            [DllImport("initpki.dll", EntryPoint = "DllRegisterServer", PreserveSig = false)]
            public static extern void Initpki_DllRegisterServer();

            #endregion

            #region netapi32

            [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
            public static extern UInt32 NetJoinDomain(string lpServer, string lpDomain, string lpMachineAccountOU, string lpAccount, string lpPassword,
                UInt32 fJoinOptions);

            [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
            public static extern UInt32 NetUnjoinDomain(string lpServer, string lpAccount, string lpPassword, UInt32 fUnjoinOptions);

            [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
            public static extern UInt32 NetRequestOfflineDomainJoin(byte[] pProvisionBinData, UInt32 cbProvisionBinDataSize, UInt32 dwOptions,
                string lpWindowsPath);

            #endregion
        }
    }
}
