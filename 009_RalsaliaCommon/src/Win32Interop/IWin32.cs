using System;
using System.Text;
using System.Runtime.InteropServices.ComTypes;
using Ralsalia.Common.Win32Interop;
using System.Security.Principal;

namespace Ralsalia.Common.Win32Interop {

    /// <summary>
    /// Abstraction over native Windows calls so callers can be tested without the operating system.
    /// Methods keep the native parameter names and return conventions: a false, zero or invalid
    /// handle result means failure, and the cause is read through GetLastWin32Error right after the
    /// failing call.
    /// </summary>
    public interface IWin32 {

        /// <summary>
        /// Every handle returned by CreateFileW, CreateIoCompletionPort, CreateEvent or LogonUser
        /// must be released here exactly once; find handles go to FindClose instead.
        /// </summary>
        bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Passing an invalid file handle and a zero existing port creates a new port; passing an
        /// existing port associates the file with it and returns that same port. A thread count of
        /// zero lets the system allow one concurrent thread per processor.
        /// </summary>
        IntPtr CreateIoCompletionPort(IntPtr fileHandle, IntPtr existingCompletionPort, IntPtr completionKey, uint numberOfConcurrentThreads);

        /// <summary>
        /// A false return with a non-zero overlapped pointer means a failed I/O was dequeued; a
        /// false return with a zero overlapped pointer means the wait timed out or the port failed,
        /// and nothing was dequeued.
        /// </summary>
        bool GetQueuedCompletionStatus(IntPtr completionPort, out uint numberOfBytes, out IntPtr completionKey, out IntPtr overlapped, uint milliseconds);

        /// <summary>
        /// Posted packets come back unchanged from GetQueuedCompletionStatus, so a reserved
        /// completion key or a zero overlapped pointer can be used to tell wake-up or shutdown
        /// packets apart from real I/O completions.
        /// </summary>
        bool PostQueuedCompletionStatus(IntPtr completionPort, uint numberOfBytesTransferred, IntPtr completionKey, IntPtr overlapped);

        /// <summary>
        /// Create a new file or open an existing file.
        /// <para>http://msdn.microsoft.com/en-us/library/aa363915(VS.85).aspx</para>
        /// </summary>
        /// <param name="lpFileName">Consult MSDN documentation for usage and limitations</param>
        /// <param name="dwDesiredAccess">Read or write access to the file</param>
        /// <param name="dwShareMode">Flag indicating how the file may be concurrently accessed</param>
        /// <param name="lpSecurityAttributes">Security attributes for the returned handle</param>
        /// <param name="dwCreationDisposition">How to treat file depending on whether it exists or not</param>
        /// <param name="dwFlagsAndAttributes">Flags and attributes used when creating the file</param>
        /// <param name="hTemplateFile">Template file handle for inherit attributes from, may be null</param>
        IntPtr CreateFileW(StringBuilder lpFileName, Win32.FileAccess dwDesiredAccess, Win32.FileShare dwShareMode, IntPtr lpSecurityAttributes, Win32.CreationDisposition dwCreationDisposition, Win32.FileAttributes dwFlagsAndAttributes, IntPtr hTemplateFile);

        /// <summary>
        /// Reads data from an opened file.
        /// <para>http://msdn.microsoft.com/en-us/library/aa365467(VS.85).aspx</para>
        /// </summary>
        /// <param name="hFile">Handle to the file</param>
        /// <param name="lpBuffer">Pointer to the buffer to which the data was read</param>
        /// <param name="nNumberOfBytesToRead">Number of bytes to read</param>
        /// <param name="lpNumberOfBytesRead">Actually read number of bytes</param>
        /// <param name="overlapped">Overlapped structure</param>
        /// <returns>True on success, false otherwise.</returns>
        bool ReadFile(IntPtr hFile, IntPtr lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, IntPtr overlapped);

        /// <summary>
        /// Writes data to an opened file.
        /// <para>http://msdn.microsoft.com/en-us/library/aa365747(VS.85).aspx</para>
        /// </summary>
        /// <param name="hFile">Handle to the file</param>
        /// <param name="lpBuffer">Pointer to the buffer to which the data will be written</param>
        /// <param name="nNumberOfBytesToWrite">Number of bytes to write</param>
        /// <param name="lpNumberOfBytesWritten">Number of bytes actually written</param>
        /// <param name="overlapped">Overlapped structure</param>
        /// <returns>True on success, false otherwise.</returns>
        bool WriteFile(IntPtr hFile, IntPtr lpBuffer, uint nNumberOfBytesToWrite, out uint lpNumberOfBytesWritten, IntPtr overlapped);

        /// <summary>
        /// Retrieves the size of a file.
        /// <para>http://msdn.microsoft.com/en-us/library/aa364955(VS.85).aspx</para>
        /// </summary>
        /// <param name="hFile">Handle to the file</param>
        /// <param name="lpFileSize">Size of the file</param>
        /// <returns>True on success, false otherwise.</returns>
        bool GetFileSizeEx(IntPtr hFile, out long lpFileSize);

        /// <summary>
        /// Moves the end-of-file (EOF) position for the specified file to the current position of the file pointer.
        /// <para>http://msdn.microsoft.com/en-us/library/aa365531(VS.85).aspx</para>
        /// </summary>
        /// <param name="hFile">Handle to the file</param>
        /// <returns>True on success, false otherwise.</returns>
        bool SetEndOfFile(IntPtr hFile);

        /// <summary>
        /// Moves the file pointer of an open file.
        /// <para>http://msdn.microsoft.com/en-us/library/aa365542(VS.85).aspx</para>
        /// </summary>
        /// <param name="hFile">Handle to the file</param>
        /// <param name="liDistanceToMove">Byte offset to move</param>
        /// <param name="lpNewFilePointer">Address of file pointer</param>
        /// <param name="dwMoveMethod">Starting point for move</param>
        /// <returns>True on success, false otherwise.</returns>
        bool SetFilePointerEx(IntPtr hFile, long liDistanceToMove, IntPtr lpNewFilePointer, Win32.MoveMethod dwMoveMethod);

        /// <summary>
        /// Locks a region in an open file.
        /// <para>http://msdn.microsoft.com/en-us/library/aa365677(VS.85).aspx</para>
        /// </summary>
        /// <param name="hFile">Handle to the file</param>
        /// <param name="dwFileOffsetLow">Low order word of the file offset where locking begins</param>
        /// <param name="dwFileOffsetHigh">High order word of the file offset where locking begins</param>
        /// <param name="nNumberOfBytesToLockLow">Low order word of the number of bytes to lock</param>
        /// <param name="nNumberOfBytesToLockHigh">High order word of the number of bytes to lock</param>
        /// <returns>True on success, false otherwise.</returns>
        bool LockFile(IntPtr hFile, uint dwFileOffsetLow, uint dwFileOffsetHigh, uint nNumberOfBytesToLockLow, uint nNumberOfBytesToLockHigh);

        /// <summary>
        /// Unlocks a region in an open file.
        /// <para>http://msdn.microsoft.com/en-us/library/aa365716(VS.85).aspx</para>
        /// </summary>
        /// <param name="hFile">Handle to the file</param>
        /// <param name="dwFileOffsetLow">Low order word of the file offset where locking begins</param>
        /// <param name="dwFileOffsetHigh">High order word of the file offset where locking begins</param>
        /// <param name="nNumberOfBytesToUnlockLow">Low order word of the number of bytes to lock</param>
        /// <param name="nNumberOfBytesToUnlockHigh">High order word of the number of bytes to unlock</param>
        /// <returns>True on success, false otherwise.</returns>
        bool UnlockFile(IntPtr hFile, uint dwFileOffsetLow, uint dwFileOffsetHigh, uint nNumberOfBytesToUnlockLow, uint nNumberOfBytesToUnlockHigh);

        /// <summary>
        /// Flushes the buffers of a specified file and causes all buffered data to be written to the file.
        /// <para>http://msdn.microsoft.com/en-us/library/aa364439(VS.85).aspx</para>
        /// </summary>
        /// <param name="hFile">Handle to file</param>
        /// <returns>True on success, false otherwise.</returns>
        bool FlushFileBuffers(IntPtr hFile);

        /// <summary>
        /// Retrieves the current directory for the current process.
        /// <para>http://msdn.microsoft.com/en-us/library/aa364934(VS.85).aspx</para>
        /// </summary>
        /// <param name="nBufferLength">Length of the buffer</param>
        /// <param name="lpBuffer">Buffer for current direcory path</param>
        int GetCurrentDirectoryW(int nBufferLength, StringBuilder lpBuffer);

        /// <summary>
        /// Retrieves the full path and file name of a specified file.
        /// <para>http://msdn.microsoft.com/en-us/library/aa364963(VS.85).aspx</para>
        /// </summary>
        /// <param name="lpFileName">Relative path of a file or folder</param>
        /// <param name="nBufferLength">Length of the buffer</param>
        /// <param name="lpBuffer">Buffer for current direcory path</param>
        /// <param name="lpFilePart">Buffer for file name component</param>
        int GetFullPathNameW(string lpFileName, int nBufferLength, StringBuilder lpBuffer, StringBuilder lpFilePart);

        /// <summary>
        /// Retrieves attributes for a specified file or directory.
        /// <para>http://msdn.microsoft.com/en-us/library/aa364944(VS.85).aspx</para>
        /// </summary>
        Win32.FileAttributes GetFileAttributesW(StringBuilder lpFileName);

        /// <summary>
        /// Retrieves attributes for a specified file or directory.
        /// <para>http://msdn.microsoft.com/en-us/library/aa364946(VS.85).aspx</para>
        /// </summary>
        bool GetFileAttributesExW(StringBuilder lpFileName, Win32.FileExInfoLevels fInfoLevelId, out Win32.Win32FileAttributeData lpFileInformation);

        /// <summary>
        /// Creates a new directory.
        /// <para>http://msdn.microsoft.com/en-us/library/aa363855(VS.85).aspx</para>
        /// </summary>
        bool CreateDirectoryW(StringBuilder lpPathName, IntPtr lpSecurityAttributes);

        /// <summary>
        /// Deletes an existing file.
        /// <para>http://msdn.microsoft.com/en-us/library/aa363915(VS.85).aspx</para>
        /// </summary>
        bool DeleteFileW(StringBuilder lpFileName);

        /// <summary>
        /// Deletes an existing empty directory.
        /// <para>http://msdn.microsoft.com/en-us/library/aa365488(VS.85).aspx</para>
        /// </summary>
        bool RemoveDirectoryW(StringBuilder lpPathName);

        /// <summary>
        /// Sets a file's attributes.
        /// <para>http://msdn.microsoft.com/en-us/library/aa365535(VS.85).aspx</para>
        /// </summary>
        bool SetFileAttributesW(StringBuilder lpFileName, Win32.FileAttributes dwFileAttributes);

        /// <summary>
        /// Searches a directory for a file whose name and attributes match those specified.
        /// <para>http://msdn.microsoft.com/en-us/library/aa364418(VS.85).aspx</para>
        /// </summary>
        IntPtr FindFirstFileW(StringBuilder lpFileName, out Win32.Win32FindData lpFindFileData);

        /// <summary>
        /// Continues a file search via handle.
        /// <para>http://msdn.microsoft.com/en-us/library/aa364428(VS.85).aspx</para>
        /// </summary>
        bool FindNextFileW(IntPtr hFindFile, out Win32.Win32FindData lpFindFileData);

        /// <summary>
        /// Enumerates the first stream of the specified file or directory.
        /// <para>http://msdn.microsoft.com/en-us/library/aa364437(VS.85).aspx</para>
        /// </summary>
        IntPtr FindFirstStreamW(StringBuilder lpFileName, out Win32.Win32FindStreamData lpFindFileData);

        /// <summary>
        /// Continues a stream search via handle.
        /// <para>http://msdn.microsoft.com/en-us/library/aa364429(VS.85).aspx</para>
        /// </summary>
        bool FindNextStreamW(IntPtr hFindFile, out Win32.Win32FindStreamData lpFindFileData);

        /// <summary>
        /// Closes a file search handle opened by FindFirststreamw, FindFirstfileexW, FindFirstfileW, or FindFirstfilenameW.
        /// <para>http://msdn.microsoft.com/en-us/library/aa364413(VS.85).aspx</para>
        /// </summary>
        bool FindClose(IntPtr hFindFile);

        /// <summary>
        /// Copies an existing file to a new file.
        /// <para>http://msdn.microsoft.com/en-us/library/aa363851(VS.85).aspx</para>
        /// </summary>
        bool CopyFileW(StringBuilder lpExistingFileName, StringBuilder lpNewFileName, bool bFailIfExists);

        /// <summary>
        /// Moves a file or directory, including its children.
        /// <para>http://msdn.microsoft.com/en-us/library/aa365239(VS.85).aspx</para>
        /// </summary>
        bool MoveFileW(StringBuilder lpExistingFileName, StringBuilder lpNewFileName);

        /// <summary>
        /// Creates or opens a named or unnamed event object.
        /// <para>http://msdn.microsoft.com/en-us/library/aa363734(v=VS.85).aspx</para>
        /// </summary>
        IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);

        /// <summary>
        /// Waits until the specified object is in the signaled state.
        /// <para>http://msdn.microsoft.com/en-us/library/aa774077(v=VS.85).aspx</para>
        /// </summary>
        uint WaitForSingleObject(IntPtr handle, uint milliseconds);

        /// <summary>
        /// Returns the results of an overlapped operation on the specified file, named pipe, or communications device.
        /// <para>http://msdn.microsoft.com/en-us/library/aa364986(v=VS.85).aspx</para>
        /// </summary>
        bool GetOverlappedResult(IntPtr hFile, IntPtr overlapped, out uint lpNumberOfBytesTransferred, bool bWait);

        /// <summary>
        /// Retrieves information about the amount of space available on a disk volume: the total amount of space,
        /// the total amount of free space, and the total amount of free space available to the user associated
        /// with the calling thread.
        /// See http://msdn.microsoft.com/en-us/library/aa364937(v=vs.85).aspx for more information.
        /// </summary>
        /// <param name="lpDirectoryName">A directory on the disk. If this parameter is NULL, the function uses the root of the current disk.</param>
        DiskFreeSpaceInfo GetDiskFreeSpaceEx(string lpDirectoryName);

        /// <summary>
        /// Allocates an overlapped structure in unmanaged memory.
        /// </summary>
        /// <param name="offset">Overlapped structure offset</param>
        /// <param name="eventHadle">Overlapped structure event handle</param>
        /// <param name="extra">Extra object for tagging the returned memory pointer. This is the object that is returned from NativeOverlapped objects.</param>
        /// <returns>Pointer to the overlapped structure.</returns>
        IntPtr AllocOverlapped(long offset, IntPtr eventHadle, object extra);

        /// <summary>
        /// Frees a pointer to an overlapped structure allocated by AllocOverlapped in unmanaged memory.
        /// </summary>
        void FreeOverlapped(IntPtr ptr);

        /// <summary>
        /// Must be called before any other call that may overwrite the thread's last error, since
        /// only the most recent failing call's code is kept.
        /// </summary>
        int GetLastWin32Error();

        /// <summary>
        /// FILETIME values count 100-nanosecond intervals since 1601 UTC, split into low and high
        /// 32-bit halves.
        /// </summary>
        bool GetFileTime(IntPtr hFile, out FILETIME lpCreationTime, out FILETIME lpLastAccessTime, out FILETIME lpLastWriteTime);

        /// <summary>
        /// The return value holds the low 32 bits and lpFileSizeHigh the high 32 bits. For example,
        /// high 1 and low 0 means 4294967296 bytes. A return value of all ones is only an error
        /// when the last error is also non-zero.
        /// </summary>
        uint GetCompressedFileSizeW(string lpFileName, out uint lpFileSizeHigh);

        /// <summary>
        /// http://msdn.microsoft.com/en-us/library/aa364935.aspx
        /// </summary>
        bool GetDiskFreeSpaceW(string lpRootPathName, out uint lpSectorsPerCluster, out uint lpBytesPerSector, out uint lpNumberOfFreeClusters, out uint lpTotalNumberOfClusters);

        /// <summary>
        /// Gathers allocation block size details for the volume that holds the given file path.
        /// </summary>
        BlockSizeInfo GetBlockSizeInfo(string testerFilePath);

        /// <summary>
        /// The token returned on success must be closed with CloseHandle. The password is passed as
        /// a plain string and stays in managed memory until collected.
        /// </summary>
        bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, Win32.LogonType dwLogonType, Win32.LogonProvider dwLogonProvider, out IntPtr phToken);

        /// <summary>
        /// http://msdn.microsoft.com/en-us/library/aa378612(VS.85).aspx
        /// </summary>
        bool DuplicateToken(IntPtr existingTokenHandle, Win32.ImpersonationLevel impersonationLevel, out IntPtr duplicateTokenHandle);

        /// <summary>
        /// http://msdn.microsoft.com/en-us/library/aa378611
        /// </summary>
        bool LogonUserEx(string lpszUsername, string lpszDomain, string lpszPassword, Win32.LogonType dwLogonType, Win32.LogonProvider dwLogonProvider, out IntPtr phToken, out IntPtr ppLogonSid);

        /// <summary>
        /// http://msdn.microsoft.com/en-us/library/aa446637.aspx
        /// </summary>
        SecurityIdentifier ParseSid(IntPtr pSid);

        /// <summary>
        /// http://msdn.microsoft.com/en-us/library/aa446627.aspx
        /// </summary>
        void FreeSid(IntPtr pSid);

        /// <summary>
        /// http://msdn.microsoft.com/en-us/library/aa379166(v=VS.85).aspx
        /// </summary>
        bool LookupAccountSid(string lpSystemName, SecurityIdentifier sid, out string name, out string domainName, out Win32.SidNameUse nameUse);

        /// <summary>
        /// Returns a status code rather than throwing; localPath is only meaningful when the status
        /// reports success.
        /// </summary>
        int GetShareLocalPath(string server, string share, out string localPath);

        /// <summary>
        /// Returns a network status code, where zero means success. The binary blob is only valid
        /// on success and is used by the joining machine to complete an offline domain join.
        /// </summary>
        uint NetProvisionComputerAccountBinary(string lpDomain, string lpMachineName, string lpMachineAccountOU, string lpDcName, uint dwOptions, out byte[] pProvisionBinData);

        /// <summary>
        /// Same as the binary form, but the provisioning data is returned as text so it can be
        /// stored or passed on as a string.
        /// </summary>
        uint NetProvisionComputerAccountString(string lpDomain, string lpMachineName, string lpMachineAccountOU, string lpDcName, uint dwOptions, out string pProvisionTextData);

        /// <summary>
        /// Extends string provisioning with policy names, certificate templates and an option to
        /// include the root CA certificate. lpReuse lets an existing computer account be reused
        /// instead of failing.
        /// </summary>
        uint NetCreateProvisionPackage(string lpDomain, string lpMachineName, string lpMachineAccountOu, string lpDcName,
                                        string[] lpPolicyNames, string[] lpCertTemplates, bool lpRootCaCert,
                                        bool lpReuse, out string pProvisionTextData);

        /// <summary>
        /// Must succeed before any other PeerGroup call, and each successful startup must be
        /// matched by one PeerGroupShutdown. Calls return HRESULT codes, where a negative value
        /// means failure.
        /// </summary>
        int PeerGroupStartup(short versionRequested, out PeerNative.PeerVersionData versionData);

        int PeerGroupShutdown();

        /// <summary>
        /// Returns the new identity string. The crypto provider handle may be zero so that a new
        /// key pair is generated.
        /// </summary>
        string PeerIdentityCreate(string pwzClassifier, string pwzFriendlyName, IntPtr hCryptProv);

        string PeerIdentityGetDefault();

        /// <summary>
        /// On success hGroup must be released with PeerGroupClose.
        /// </summary>
        int PeerGroupCreate(ref PeerNative.PeerGroupProperties groupProperties, out IntPtr hGroup);

        int PeerGroupConnect(IntPtr hGroup);

        int PeerGroupClose(IntPtr hGroup);

        /// <summary>
        /// The enumeration handle must be ended with PeerEndEnumeration even if it is not read to
        /// the end.
        /// </summary>
        int PeerGroupEnumMembers(IntPtr hGroup, int dwFlags, string pwzIdentity, out IntPtr hPeerEnum);

        /// <summary>
        /// On input count is how many items are wanted; on output it is how many were returned, and
        /// zero means the enumeration is exhausted. The returned item memory is native and must be
        /// read before it is freed.
        /// </summary>
        int PeerGetNextItem(IntPtr hPeerEnum, ref uint count, out IntPtr memberInfo);

        int PeerEndEnumeration(IntPtr hPeerEnum);

        PeerNative.PeerGroupStatus PeerGroupGetStatus(IntPtr hGroup);

        /// <summary>
        /// The graph API has its own startup and shutdown pairing, separate from the group API.
        /// </summary>
        int PeerGraphStartup(short versionRequested, out PeerNative.PeerVersionData versionData);

        int PeerGraphShutdown();

        /// <summary>
        /// On success hGraph must be released with PeerGraphClose.
        /// </summary>
        int PeerGraphCreate(ref PeerNative.PeerGraphProperties graphProperties, string pwzDatabaseName, IntPtr pSecurityInterface, out IntPtr hGraph);

        int PeerGraphOpen(string pwzGraphId, string pwzPeerId, string pwzDatabaseName, IntPtr pSecurityInterface, uint cRecordTypeSyncPrecedence, IntPtr pRecordTypeSyncPrecedence, out IntPtr hGraph);

        /// <summary>
        /// The port is a 16-bit short, so port numbers above 32767 must be passed as their wrapped
        /// negative value.
        /// </summary>
        int PeerGraphListen(IntPtr hGraph, PeerNative.PeerGraphScope scope, int scopeId, short port);

        int PeerGraphClose(IntPtr hGraph);

        int PeerGraphEnumNodes(IntPtr hGraph, string pwzPeerId, out IntPtr phPeerEnum);

        /// <summary>
        /// Uses the same count-in, count-out protocol as PeerGetNextItem, and the handle is ended
        /// with PeerGraphEndEnumeration.
        /// </summary>
        int PeerGraphGetNextItem(IntPtr hPeerEnum, ref uint count, out IntPtr memberInfo);

        int PeerGraphEndEnumeration(IntPtr hPeerEnum);

        PeerNative.PeerGraphStatus PeerGraphGetStatus(IntPtr hGraph);

        PeerNative.PeerNodeInfo PeerGraphGetNodeInfo(IntPtr hGraph, ulong nodeId);

        /// <summary>
        /// Removes the graph's stored database. The graph should be closed first.
        /// </summary>
        int PeerGraphDelete(string pwzGraphId, string pwzPeerId, string pwzDatabaseName);

    }
}
