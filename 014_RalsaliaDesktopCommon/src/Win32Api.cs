using Microsoft.Win32.SafeHandles;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;
using Ralsalia.Common.Win32Interop;

namespace Ralsalia.Desktop.Common
{
    /// <summary>
    /// The Win32 calls of <see cref="IWin32Api"/>. The notification program calls only the window
    /// messaging ones; every other member throws NotImplementedException until a program that
    /// calls it fills it in.
    /// </summary>
    public partial class Win32Api : IWin32Api
    {
        [DllImport("user32.dll", EntryPoint = "SendMessageW", SetLastError = true)]
        private static extern IntPtr NativeSendMessage(IntPtr hWnd, UInt32 Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "RegisterWindowMessageW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern UInt32 NativeRegisterWindowMessage(string lpString);

        public SafeFileHandle CreateFile(String lpFileName, UInt32 dwDesiredAccess, UInt32 dwShareMode, IntPtr lpSecurityAttributes, UInt32 dwCreationDisposition, UInt32 dwFlagsAndAttributes, IntPtr hTemplateFile)
        {
            throw new NotImplementedException();
        }

        public SafeFileHandle CreateFileWithoutPrepend(String lpFileName, UInt32 dwDesiredAccess, UInt32 dwShareMode, IntPtr lpSecurityAttributes, UInt32 dwCreationDisposition, UInt32 dwFlagsAndAttributes, IntPtr hTemplateFile)
        {
            throw new NotImplementedException();
        }

        public bool ReadFile(IntPtr hFile, byte[] lpBuffer, UInt32 nNumberOfBytesToRead, out UInt32 lpNumberOfBytesRead, IntPtr lpOverlapped)
        {
            throw new NotImplementedException();
        }

        public bool WriteFile(IntPtr hFile, byte[] lpBuffer, UInt32 nNumberOfBytesToWrite, out UInt32 lpNumberOfBytesWritten, IntPtr lpOverlapped)
        {
            throw new NotImplementedException();
        }

        public bool SetEndOfFile(IntPtr hFile)
        {
            throw new NotImplementedException();
        }

        public bool SetFilePointerEx(IntPtr hFile, Int64 liDistanceToMove, IntPtr lpNewFilePointer, UInt32 dwMoveMethod)
        {
            throw new NotImplementedException();
        }

        public bool CloseHandle(IntPtr handle)
        {
            throw new NotImplementedException();
        }

        public IntPtr FindFirstFile(String fileName, out Win32Defs.FileSystemEntryInfo findFileData)
        {
            throw new NotImplementedException();
        }

        public bool FindNextFile(IntPtr hFindFile, out Win32Defs.FileSystemEntryInfo lpFindFileData)
        {
            throw new NotImplementedException();
        }

        public bool FindClose(IntPtr hFindFile)
        {
            throw new NotImplementedException();
        }

        public UInt32 GetFileAttributes(String fileName)
        {
            throw new NotImplementedException();
        }

        public bool SetFileAttributes(String lpFileName, FileAttributes dwFileAttributes)
        {
            throw new NotImplementedException();
        }

        public bool GetFileSizeEx(IntPtr hFile, out Int64 lpFileSize)
        {
            throw new NotImplementedException();
        }

        public bool CopyFile(String lpExistingFileName, String lpNewFileName, bool failIfExists)
        {
            throw new NotImplementedException();
        }

        public bool CreateDirectory(String lpPathName, IntPtr lpSecurityAttributes)
        {
            throw new NotImplementedException();
        }

        public bool MoveFileEx(String source, String target, Ralsalia.Common.Win32Interop.Win32.MoveFileFlags flags)
        {
            throw new NotImplementedException();
        }

        public bool DeleteFile(String path)
        {
            throw new NotImplementedException();
        }

        public bool RemoveDirectory(String path)
        {
            throw new NotImplementedException();
        }

        public UInt32 FilterConnectCommunicationPort(string lpPortName, UInt32 dwOptions, IntPtr ptr, UInt32 wSizeOfContext, IntPtr lpSecurityAttributes, out IntPtr port)
        {
            throw new NotImplementedException();
        }

        public UInt32 FilterGetMessage(IntPtr hPort, byte[] outBuffer)
        {
            throw new NotImplementedException();
        }

        public UInt32 FilterSendMessage(IntPtr port, byte[] inBuffer, byte[] outBuffer, out int outBufferSize)
        {
            throw new NotImplementedException();
        }

        public UInt32 FilterLoad(string lpFilterName)
        {
            throw new NotImplementedException();
        }

        public UInt32 FilterUnLoad(string lpFilterName)
        {
            throw new NotImplementedException();
        }

        public UInt32 FilterAttach(string lpFilterName, String lpVolumeName)
        {
            throw new NotImplementedException();
        }

        public UInt32 QueryDosDevice(string lpDeviceName, StringBuilder lpTargetPath, UInt32 ucchMax)
        {
            throw new NotImplementedException();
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
            return NativeSendMessage(hWnd, Msg, wParam, lParam);
        }

        public UInt32 RegisterWindowMessage(string lpString)
        {
            return NativeRegisterWindowMessage(lpString);
        }

        public bool ExitWindowsEx(UInt32 flags, Win32Defs.REASON_FLAGS reason)
        {
            throw new NotImplementedException();
        }

        public bool InitiateSystemShutdownEx(string lpMachineName, string lpMessage, UInt32 dwTimeout, bool bForceAppsClosed, bool bRebootAfterShutdown, Win32Defs.REASON_FLAGS reason)
        {
            throw new NotImplementedException();
        }

        public int RegReplaceKey(IntPtr hKey, String lpSubKey, String lpNewFile, String lpOldFile)
        {
            throw new NotImplementedException();
        }

        public int RegSaveKeyEx(IntPtr hKey, String lpFile, IntPtr lpSecurityAttributes, Int32 Flags)
        {
            throw new NotImplementedException();
        }

        public int RegRestoreKey(IntPtr hKey, String lpFile, Int32 flags)
        {
            throw new NotImplementedException();
        }

        public int RegLoadKey(IntPtr hKey, String lpSubKey, String lpFile)
        {
            throw new NotImplementedException();
        }

        public int RegUnLoadKey(IntPtr hKey, String lpSubKey)
        {
            throw new NotImplementedException();
        }

        public int RegFlushKey(IntPtr hKey)
        {
            throw new NotImplementedException();
        }

        public int RegQueryValueEx(IntPtr hKey, string lpValueName, IntPtr lpReserved, ref UInt32 lpType, byte[] lpData, ref UInt32 lpcbData)
        {
            throw new NotImplementedException();
        }

        public int RegQueryInfoKey( IntPtr hkey, StringBuilder lpClass, ref UInt32 lpcbClass, IntPtr lpReserved, out UInt32 lpcSubKeys, IntPtr lpcbMaxSubKeyLen, IntPtr lpcbMaxClassLen, out UInt32 lpcValues, IntPtr lpcbMaxValueNameLen, IntPtr lpcbMaxValueLen, IntPtr lpcbSecurityDescriptor, IntPtr lpftLastWriteTime)
        {
            throw new NotImplementedException();
        }

        public int RegEnumKeyEx( IntPtr hkey, UInt32 index, StringBuilder lpName, ref UInt32 lpcbName, IntPtr reserved, IntPtr lpClass, IntPtr lpcbClass, IntPtr lpftLastWriteTime)
        {
            throw new NotImplementedException();
        }

        public int RegEnumValue( IntPtr hKey, UInt32 dwIndex, StringBuilder lpValueName, ref UInt32 lpcValueName, IntPtr lpReserved, out UInt32 lpType, IntPtr lpData, ref UInt32 lpcbData)
        {
            throw new NotImplementedException();
        }

        public int RegCreateKeyEx(IntPtr hKey, String lpSubKey, UInt32 Reserved, string lpClass, Win32Defs.RegOption dwOptions, Win32Defs.RegSAM samDesired, IntPtr lpSecurityAttributes, out IntPtr phkResult, IntPtr lpdwDisposition)
        {
            throw new NotImplementedException();
        }

        public int RegOpenKeyEx(IntPtr hKey, String subKey, Win32Defs.RegOption options, Win32Defs.RegSAM sam, out IntPtr phkResult)
        {
            throw new NotImplementedException();
        }

        public int RegCloseKey(IntPtr hKey)
        {
            throw new NotImplementedException();
        }

        public int RegSetValueEx(IntPtr hKey, String lpValueName, UInt32 Reserved, UInt32 dwType, Byte[] lpData, UInt32 cbData)
        {
            throw new NotImplementedException();
        }

        public int RegDeleteValue(IntPtr hKey, string lpValueName)
        {
            throw new NotImplementedException();
        }

        public int RegDeleteKey(IntPtr hKey, string lpSubKeyName)
        {
            throw new NotImplementedException();
        }

        public int NtDeleteKey(IntPtr hKey)
        {
            throw new NotImplementedException();
        }

        public int RegSetKeySecurity(IntPtr hKey, Win32Defs.SECURITY_INFORMATION SecurityInfo, IntPtr pSecurityDescriptor)
        {
            throw new NotImplementedException();
        }

        public string GetRegKeyPath(IntPtr hKey)
        {
            throw new NotImplementedException();
        }

        public bool GetFileTime(SafeFileHandle handle, out FILETIME lpCreationTime, out FILETIME lpLastAccessTime, out FILETIME lpLastWriteTime)
        {
            throw new NotImplementedException();
        }

        public bool SetFileTime(SafeFileHandle fileHandle, ref FILETIME lpCreationTime, IntPtr lpLastAccessTime, ref FILETIME lpLastWriteTime)
        {
            throw new NotImplementedException();
        }

        public UInt32 GetShortPathName(string longFileName, StringBuilder shortFileName, UInt32 maxShortFileName)
        {
            throw new NotImplementedException();
        }

        public UInt32 NtQueryInformationFile( IntPtr FileHandle, ref Win32Defs.IO_STATUS_BLOCK IoStatusBlock, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray, SizeParamIndex = 3)] Byte[] FileInformation, UInt32 Length, Win32Defs.FILE_INFORMATION_CLASS FileInformationClass)
        {
            throw new NotImplementedException();
        }

        public bool SetFileShortName(IntPtr hFile, string lpShortName)
        {
            throw new NotImplementedException();
        }

        public bool GetFileInformationByHandle(IntPtr hFile, out Win32Defs.BY_HANDLE_FILE_INFORMATION lpFileInformation)
        {
            throw new NotImplementedException();
        }

        public int SHGetFolderPath(IntPtr hwndOwner, int nFolder, IntPtr hToken, UInt32 dwFlags, StringBuilder pszPath)
        {
            throw new NotImplementedException();
        }

        public void I_CryptCatAdminMigrateToNewCatDB()
        {
            throw new NotImplementedException();
        }

        public void Initpki_DllRegisterServer()
        {
            throw new NotImplementedException();
        }

        public int CoInitializeSecurity(IntPtr pVoid, int cAuthSvc, IntPtr asAuthSvc, IntPtr pReserved1, Win32Defs.RpcAuthnLevel level, Win32Defs.RpcImpLevel impers, IntPtr pAuthList, Win32Defs.EoAuthnCap dwCapabilities, IntPtr pReserved3)
        {
            throw new NotImplementedException();
        }

        public bool CreateSymbolicLink(string symLink, string target, UInt32 flags)
        {
            throw new NotImplementedException();
        }

        public UInt32 NetJoinDomain(string server, string domain, string accountOU, string account, string password, UInt32 joinOptions)
        {
            throw new NotImplementedException();
        }

        public UInt32 NetUnjoinDomain(string server, string account, string password, UInt32 unjoinOptions)
        {
            throw new NotImplementedException();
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
            throw new NotImplementedException();
        }

        public UInt32 NetUserAdd(IntPtr server, UInt32 level, ref Win32Defs.USER_INFO_1 userInfo, IntPtr error)
        {
            throw new NotImplementedException();
        }

        public bool CreateProcess( String lpApplicationName, String lpCommandLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, bool bInheritHandles, UInt32 dwCreationFlags, IntPtr lpEnvironment, String lpCurrentDirectory, ref Win32Defs.STARTUPINFO lpStartupInfo, out Win32Defs.PROCESS_INFORMATION lpProcessInformation)
        {
            throw new NotImplementedException();
        }

        public UInt32 ResumeThread(IntPtr hThread)
        {
            throw new NotImplementedException();
        }

        public UInt32 WaitForSingleObject(IntPtr hHandle, UInt32 dwMilliseconds)
        {
            throw new NotImplementedException();
        }

        public bool GetExitCodeProcess(IntPtr hProcess, out UInt32 lpExitCode)
        {
            throw new NotImplementedException();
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
            throw new NotImplementedException();
        }

        public bool EncryptFile(string path)
        {
            throw new NotImplementedException();
        }

        public bool DecryptFile(string path)
        {
            throw new NotImplementedException();
        }

        public int GetFirmwareEnvironmentVariable(string name, Guid guid, [System.Runtime.InteropServices.Out] byte[] buffer, out UInt32 bytesCount)
        {
            throw new NotImplementedException();
        }

        public bool SetPriorityClassForThisProcess(Win32Defs.Win32PriorityClass priorityClass)
        {
            throw new NotImplementedException();
        }

        public UInt32 NetRequestOfflineDomainJoin(string domainJoinBlob, UInt32 dwOptions, string lpWindowsPath)
        {
            throw new NotImplementedException();
        }

        public UInt32 WaitNoPendingInstallEvents(UInt32 timeOut, out int lastError)
        {
            throw new NotImplementedException();
        }

        public string GetComputerName()
        {
            throw new NotImplementedException();
        }

        public bool DeleteService(System.Runtime.InteropServices.SafeHandle handle)
        {
            throw new NotImplementedException();
        }

        public Win32Defs.OSVERSIONINFOEX GetVersionEx()
        {
            throw new NotImplementedException();
        }

        public SafeFileHandle NtOpenDirectoryObject(string dirPath, out UInt32 errorCode)
        {
            throw new NotImplementedException();
        }

        public UInt32 NtQueryDirectoryObject(SafeFileHandle directoryHandle, ref UInt32 context, out Win32Defs.OBJECT_DIRECTORY_INFORMATION dirInfo)
        {
            throw new NotImplementedException();
        }
    }
}
