/*
 * Gathers file, minifilter, volume, privilege, registry, shell, domain, process and firmware calls
 * behind one interface whose parameter lists follow the native signatures. Results are shaped like
 * the native ones: bool success flags, IntPtr or SafeFileHandle handles, Win32 error codes from
 * the Reg functions, HRESULTs from the Filter calls and SHGetFolderPath, and NTSTATUS from the Nt
 * calls. Callers must check each result and release IntPtr handles with the matching close call,
 * while a SafeFileHandle closes itself when disposed.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.IO;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using Ralsalia.Common.Win32Interop;

namespace Ralsalia.Desktop.Common
{
	public interface IWin32Api
	{
		SafeFileHandle CreateFile(String lpFileName, UInt32 dwDesiredAccess,
			UInt32 dwShareMode, IntPtr lpSecurityAttributes, UInt32 dwCreationDisposition,
			UInt32 dwFlagsAndAttributes, IntPtr hTemplateFile);

		/// <summary>
		/// Takes exactly the same parameters as CreateFile, so whatever separates the two lies in
		/// the implementation, not in the signature.
		/// </summary>
		SafeFileHandle CreateFileWithoutPrepend(String lpFileName, UInt32 dwDesiredAccess,
			UInt32 dwShareMode, IntPtr lpSecurityAttributes, UInt32 dwCreationDisposition,
			UInt32 dwFlagsAndAttributes, IntPtr hTemplateFile);

		/// <summary>
		/// Takes a raw IntPtr, so the SafeFileHandle it came from must stay open until the call
		/// returns; passing IntPtr.Zero for lpOverlapped needs a handle opened without
		/// FILE_FLAG_OVERLAPPED.
		/// </summary>
		bool ReadFile(IntPtr hFile, byte[] lpBuffer,
			UInt32 nNumberOfBytesToRead, out UInt32 lpNumberOfBytesRead, IntPtr lpOverlapped);

		bool WriteFile(IntPtr hFile, byte[] lpBuffer,
			UInt32 nNumberOfBytesToWrite, out UInt32 lpNumberOfBytesWritten, IntPtr lpOverlapped);

		bool SetEndOfFile(IntPtr hFile);

		/// <summary>
		/// dwMoveMethod is FILE_BEGIN (0), FILE_CURRENT (1) or FILE_END (2), and IntPtr.Zero for
		/// lpNewFilePointer skips returning the new position; for example, moving 0 bytes from
		/// FILE_END with a pointer supplied yields the file length.
		/// </summary>
		bool SetFilePointerEx(IntPtr hFile, Int64 liDistanceToMove,
			IntPtr lpNewFilePointer, UInt32 dwMoveMethod);

		bool CloseHandle(IntPtr handle);

		/// <summary>
		/// On failure the native call returns INVALID_HANDLE_VALUE (-1), not zero, and a valid
		/// search handle must be released with FindClose rather than CloseHandle.
		/// </summary>
		IntPtr FindFirstFile(String fileName, out Win32Defs.FileSystemEntryInfo findFileData);

		bool FindNextFile(IntPtr hFindFile, out Win32Defs.FileSystemEntryInfo lpFindFileData);

		bool FindClose(IntPtr hFindFile);

		/// <summary>
		/// A failure comes back as INVALID_FILE_ATTRIBUTES (0xFFFFFFFF), which must be tested
		/// before casting to FileAttributes, because that value has every flag set.
		/// </summary>
		UInt32 GetFileAttributes(String fileName);

		bool SetFileAttributes(String lpFileName, FileAttributes dwFileAttributes);

		bool GetFileSizeEx(IntPtr hFile, out Int64 lpFileSize);

		bool CopyFile(String lpExistingFileName, String lpNewFileName, bool failIfExists);

		bool CreateDirectory(String lpPathName, IntPtr lpSecurityAttributes);

		bool MoveFileEx(String source, String target, Ralsalia.Common.Win32Interop.Win32.MoveFileFlags flags);

		bool DeleteFile(String path);

		bool RemoveDirectory(String path);

		/// <summary>
		/// Returns an HRESULT, where zero is S_OK; the handle placed in port is closed with
		/// CloseHandle once messaging with the minifilter ends.
		/// </summary>
		UInt32 FilterConnectCommunicationPort(string lpPortName, UInt32 dwOptions, IntPtr ptr,
			UInt32 wSizeOfContext, IntPtr lpSecurityAttributes, out IntPtr port);

		UInt32 FilterGetMessage(IntPtr hPort, byte[] outBuffer);

		UInt32 FilterSendMessage(IntPtr port, byte[] inBuffer, byte[] outBuffer, out int outBufferSize);

		UInt32 FilterLoad(string lpFilterName);

		UInt32 FilterUnLoad(string lpFilterName);

		UInt32 FilterAttach(string lpFilterName, String lpVolumeName);

		/// <summary>
		/// Returns the number of characters stored, or zero on failure; ucchMax must not exceed the
		/// StringBuilder capacity, or the native call can write past it.
		/// </summary>
		UInt32 QueryDosDevice(string lpDeviceName, StringBuilder lpTargetPath, UInt32 ucchMax);

		bool DeleteVolumeMountPoint(char volumeLetter);

		bool SetVolumeMountPoint(char newVolumeLetter, string volumeGuidPath);

		bool GetVolumeNameForVolumeMountPoint(Char volumeLetter, StringBuilder volumeGuidPath);

		/// <summary>
		/// Enabling a privilege runs GetCurrentProcess, OpenProcessToken with
		/// TOKEN_ADJUST_PRIVILEGES, LookupPrivilegeValue and AdjustTokenPrivileges, then
		/// CloseHandle on the token; the process handle is a pseudo-handle and needs no close.
		/// </summary>
		bool OpenProcessToken(IntPtr ProcessHandle, UInt32 DesiredAccess, out IntPtr TokenHandle);

		IntPtr GetCurrentProcess();

		bool LookupPrivilegeValue(string lpSystemName, string lpName, out Win32Defs.LUID lpLuid);

		/// <summary>
		/// A true result does not prove the privilege was granted, because the native call also
		/// succeeds, with last error ERROR_NOT_ALL_ASSIGNED (1300), when the token lacks it.
		/// </summary>
		bool AdjustTokenPrivileges(
			IntPtr TokenHandle,
			bool DisableAllPrivileges,
			ref Win32Defs.TOKEN_PRIVILEGES NewState,
			UInt32 BufferLength,
			IntPtr PreviousState,
			IntPtr ReturnLength);

		IntPtr SendMessage(IntPtr hWnd, UInt32 Msg, IntPtr wParam, IntPtr lParam);

		UInt32 RegisterWindowMessage(string lpString);

		bool ExitWindowsEx(UInt32 flags, Win32Defs.REASON_FLAGS reason);

		bool InitiateSystemShutdownEx(string lpMachineName, string lpMessage, UInt32 dwTimeout, bool bForceAppsClosed, bool bRebootAfterShutdown, Win32Defs.REASON_FLAGS reason);

		/// <summary>
		/// The Reg functions return a Win32 error code directly, with zero meaning ERROR_SUCCESS,
		/// instead of setting the last error.
		/// </summary>
		int RegReplaceKey(IntPtr hKey, String lpSubKey, String lpNewFile, String lpOldFile);

		int RegSaveKeyEx(IntPtr hKey, String lpFile, IntPtr lpSecurityAttributes, Int32 Flags);

		int RegRestoreKey(IntPtr hKey, String lpFile, Int32 flags);

		int RegLoadKey(IntPtr hKey, String lpSubKey, String lpFile);

		int RegUnLoadKey(IntPtr hKey, String lpSubKey);

		int RegFlushKey(IntPtr hKey);

		/// <summary>
		/// lpcbData is in/out: pass the buffer size in bytes and receive the size used; with a null
		/// lpData it reports the size needed, so a second call can read into a buffer of that
		/// length.
		/// </summary>
		int RegQueryValueEx(IntPtr hKey, string lpValueName, IntPtr lpReserved, ref UInt32 lpType, byte[] lpData, ref UInt32 lpcbData);

		int RegQueryInfoKey(
			IntPtr hkey,
			StringBuilder lpClass,
			ref UInt32 lpcbClass,
			IntPtr lpReserved,
			out UInt32 lpcSubKeys,
			IntPtr lpcbMaxSubKeyLen,
			IntPtr lpcbMaxClassLen,
			out UInt32 lpcValues,
			IntPtr lpcbMaxValueNameLen,
			IntPtr lpcbMaxValueLen,
			IntPtr lpcbSecurityDescriptor,
			IntPtr lpftLastWriteTime);

		/// <summary>
		/// Enumerate by calling with index 0, 1, 2 and so on until ERROR_NO_MORE_ITEMS (259);
		/// lpcbName counts characters and is overwritten, so it must be reset to the buffer
		/// capacity before each call.
		/// </summary>
		int RegEnumKeyEx(
		   IntPtr hkey,
		   UInt32 index,
		   StringBuilder lpName,
		   ref UInt32 lpcbName,
		   IntPtr reserved,
		   IntPtr lpClass,
		   IntPtr lpcbClass,
		   IntPtr lpftLastWriteTime);

		int RegEnumValue(
			IntPtr hKey,
			UInt32 dwIndex,
			StringBuilder lpValueName,
			ref UInt32 lpcValueName,
			IntPtr lpReserved,
			out UInt32 lpType,
			IntPtr lpData,
			ref UInt32 lpcbData);

		int RegCreateKeyEx(IntPtr hKey, String lpSubKey, UInt32 Reserved, string lpClass, Win32Defs.RegOption dwOptions, Win32Defs.RegSAM samDesired, IntPtr lpSecurityAttributes, out IntPtr phkResult, IntPtr lpdwDisposition);

		int RegOpenKeyEx(IntPtr hKey, String subKey, Win32Defs.RegOption options, Win32Defs.RegSAM sam, out IntPtr phkResult);

		int RegCloseKey(IntPtr hKey);

		int RegSetValueEx(IntPtr hKey, String lpValueName, UInt32 Reserved, UInt32 dwType, Byte[] lpData, UInt32 cbData);

		int RegDeleteValue(IntPtr hKey, string lpValueName);

		int RegDeleteKey(IntPtr hKey, string lpSubKeyName);

		/// <summary>
		/// Returns an NTSTATUS rather than a Win32 code and deletes the key the handle refers to,
		/// which must have been opened with DELETE access.
		/// </summary>
		int NtDeleteKey(IntPtr hKey);

		int RegSetKeySecurity(IntPtr hKey, Win32Defs.SECURITY_INFORMATION SecurityInfo, IntPtr pSecurityDescriptor);

		string GetRegKeyPath(IntPtr hKey);

		bool GetFileTime(SafeFileHandle handle, out FILETIME lpCreationTime, out FILETIME lpLastAccessTime, out FILETIME lpLastWriteTime);

		/// <summary>
		/// An IntPtr.Zero lpLastAccessTime leaves the last-access time unchanged while the creation
		/// and write times are set.
		/// </summary>
		bool SetFileTime(SafeFileHandle fileHandle, ref FILETIME lpCreationTime, IntPtr lpLastAccessTime, ref FILETIME lpLastWriteTime);

		/// <summary>
		/// Returns the length copied without the terminator; when maxShortFileName is too small it
		/// returns the size needed including the terminator, and zero means failure.
		/// </summary>
		UInt32 GetShortPathName(string longFileName, StringBuilder shortFileName, UInt32 maxShortFileName);

		/// <summary>
		/// SizeParamIndex = 3 counts parameters from zero (FileHandle 0, IoStatusBlock 1,
		/// FileInformation 2, Length 3), so the marshaller sizes FileInformation by Length; the
		/// result is an NTSTATUS.
		/// </summary>
		UInt32 NtQueryInformationFile(
			IntPtr FileHandle,
			ref Win32Defs.IO_STATUS_BLOCK IoStatusBlock,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray, SizeParamIndex = 3)]
                 Byte[] FileInformation,
			UInt32 Length,
			Win32Defs.FILE_INFORMATION_CLASS FileInformationClass);

		bool SetFileShortName(IntPtr hFile, string lpShortName);

		bool GetFileInformationByHandle(IntPtr hFile, out Win32Defs.BY_HANDLE_FILE_INFORMATION lpFileInformation);

		/// <summary>
		/// Returns an HRESULT, and pszPath must have room for MAX_PATH (260) characters.
		/// </summary>
		int SHGetFolderPath(IntPtr hwndOwner, int nFolder, IntPtr hToken, UInt32 dwFlags, StringBuilder pszPath);

		void I_CryptCatAdminMigrateToNewCatDB();

		void Initpki_DllRegisterServer();

		int CoInitializeSecurity(IntPtr pVoid,
			int cAuthSvc,
			IntPtr asAuthSvc,
			IntPtr pReserved1,
			Win32Defs.RpcAuthnLevel level,
			Win32Defs.RpcImpLevel impers,
			IntPtr pAuthList,
			Win32Defs.EoAuthnCap dwCapabilities,
			IntPtr pReserved3);

		bool CreateSymbolicLink(string symLink, string target, UInt32 flags);

		UInt32 NetJoinDomain(string server,
			string domain,
			string accountOU,
			string account,
			string password,
			UInt32 joinOptions);

		UInt32 NetUnjoinDomain(string server,
			string account,
			string password,
			UInt32 unjoinOptions);

		UInt32 NetApiBufferFree(IntPtr Buffer);

		/// <summary>
		/// The name returned through dcNameIntPtr is native memory that must be released with
		/// NetApiBufferFree.
		/// </summary>
		UInt32 NetGetAnyDCName(string servername,
			string domainname,
			out IntPtr dcNameIntPtr);

		UInt32 I_NetLogonControl2(string ServerName,
			UInt32 FunctionCode,
			UInt32 QueryLevel,
			ref IntPtr InputData,
			out IntPtr QueryInformation);

		UInt32 NetRenameMachineInDomain(string lpServer,
			string lpNewMachineName,
			string lpAccount,
			string lpPassword,
			UInt32 fRenameOptions);

		int GetSystemMetrics(int nIndex);

		UInt32 NetUserAdd(IntPtr server,
			UInt32 level,
			ref Win32Defs.USER_INFO_1 userInfo,
			IntPtr error);

		/// <summary>
		/// PROCESS_INFORMATION carries a process handle and a thread handle, and both must be
		/// closed; with CREATE_SUSPENDED in dwCreationFlags, the process runs only after
		/// ResumeThread.
		/// </summary>
		bool CreateProcess(
			String lpApplicationName,
			String lpCommandLine,
			IntPtr lpProcessAttributes,
			IntPtr lpThreadAttributes,
			bool bInheritHandles,
			UInt32 dwCreationFlags,
			IntPtr lpEnvironment,
			String lpCurrentDirectory,
			ref Win32Defs.STARTUPINFO lpStartupInfo,
			out Win32Defs.PROCESS_INFORMATION lpProcessInformation);

		UInt32 ResumeThread(IntPtr hThread);

		/// <summary>
		/// Returns WAIT_OBJECT_0 (0) when signalled, WAIT_TIMEOUT (0x102) when dwMilliseconds
		/// elapses, or WAIT_FAILED (0xFFFFFFFF); GetExitCodeProcess gives the final code only after
		/// the wait returns 0.
		/// </summary>
		UInt32 WaitForSingleObject(IntPtr hHandle, UInt32 dwMilliseconds);

		bool GetExitCodeProcess(IntPtr hProcess, out UInt32 lpExitCode);

		/// <summary>
		/// Enumerates the hard-link names of a file; stringLength is in/out in characters, the
		/// names come back volume-relative without a drive letter, and the handle is closed with
		/// FindClose.
		/// </summary>
		IntPtr FindFirstFileName(string fileName, int flags, ref UInt32 stringLength, StringBuilder linkName);

		bool FindNextFileName(IntPtr handle, ref UInt32 stringLength, StringBuilder linkName);

		Win32Defs.EXECUTION_STATE SetThreadExecutionState(Win32Defs.EXECUTION_STATE esFlags);

		bool EncryptFile(string path);

		bool DecryptFile(string path);

		/// <summary>
		/// Returns the call's last error, zero when the variable was read; bytesCount is the number
		/// of bytes read, zero on failure.
		/// </summary>
		int GetFirmwareEnvironmentVariable(string name, Guid guid, [System.Runtime.InteropServices.Out] byte[] buffer, out UInt32 bytesCount);

		bool SetPriorityClassForThisProcess(Win32Defs.Win32PriorityClass priorityClass);

		UInt32 NetRequestOfflineDomainJoin(string domainJoinBlob, UInt32 dwOptions, string lpWindowsPath);

		UInt32 WaitNoPendingInstallEvents(UInt32 timeOut, out int lastError);

		string GetComputerName();

		bool DeleteService(System.Runtime.InteropServices.SafeHandle handle);

		Win32Defs.OSVERSIONINFOEX GetVersionEx();

		SafeFileHandle NtOpenDirectoryObject(string dirPath, out UInt32 errorCode);

		/// <summary>
		/// context starts at 0 and each call advances it, so repeated calls walk the directory's
		/// entries until the NTSTATUS is STATUS_NO_MORE_ENTRIES.
		/// </summary>
		UInt32 NtQueryDirectoryObject(SafeFileHandle directoryHandle, ref UInt32 context, out Win32Defs.OBJECT_DIRECTORY_INFORMATION dirInfo);
	}
}
