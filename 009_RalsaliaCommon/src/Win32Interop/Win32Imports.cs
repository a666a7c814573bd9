using System;
using System.Runtime.InteropServices;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;
using System.Text;

namespace Ralsalia.Common.Win32Interop
{
    /// <summary>
    /// P/Invoke declarations of the Windows API (kernel32, advapi32, netapi32 and the peer-to-peer
    /// DLLs) that Win32Real and the file system utilities call.
    /// </summary>
    public static class Win32Imports
    {
        public static readonly IntPtr INVALID_HANDLE_VALUE = Win32.InvalidHandleValue;

        [StructLayout(LayoutKind.Sequential)]
        public struct MOUNT_POINT_DATA_BUFFER
        {
            public uint ReparseTag;
            public ushort ReparseDataLength;
            public ushort Reserved;
            public ushort SubstituteNameOffset;
            public ushort SubstituteNameLength;
            public ushort PrintNameOffset;
            public ushort PrintNameLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 0x3ff0)]
            public byte[] PathBuffer;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct REPARSE_TAG_DATA
        {
            public uint ReparseTag;
            public ushort ReparseDataLength;
            public ushort Reserved;
        }

        /// <summary>
        /// Passed by reference, as NetCreateProvisioningPackage takes a pointer to it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class NETSETUP_PROVISIONING_PARAMS
        {
            public uint DwVersion;
            public string LpDomain;
            public string LpMachineName;
            public string LpMachineAccountOUs;
            public string LpDcName;
            public uint DwProvisionOptions;
            public IntPtr ACertTemplateNames;
            public uint CCertTemplateNames;
            public IntPtr AMachinePolicyNames;
            public uint CMachinePolicyNames;
            public IntPtr AMachinePolicyPaths;
            public uint CMachinePolicyPaths;
        }

        #region kernel32

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr CreateIoCompletionPort(IntPtr fileHandle, IntPtr existingCompletionPort, IntPtr completionKey, uint numberOfConcurrentThreads);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetQueuedCompletionStatus(IntPtr completionPort, out uint numberOfBytes, out IntPtr completionKey, out IntPtr overlapped, uint milliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool PostQueuedCompletionStatus(IntPtr completionPort, uint numberOfBytesTransferred, IntPtr completionKey, IntPtr overlapped);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr CreateFileW(StringBuilder lpFileName, Win32.FileAccess dwDesiredAccess, Win32.FileShare dwShareMode, IntPtr lpSecurityAttributes, Win32.CreationDisposition dwCreationDisposition, Win32.FileAttributes dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool ReadFile(IntPtr hFile, IntPtr lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, IntPtr overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool WriteFile(IntPtr hFile, IntPtr lpBuffer, uint nNumberOfBytesToWrite, out uint lpNumberOfBytesWritten, IntPtr overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetFileSizeEx(IntPtr hFile, out long lpFileSize);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetEndOfFile(IntPtr hFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetFilePointerEx(IntPtr hFile, long liDistanceToMove, IntPtr lpNewFilePointer, Win32.MoveMethod dwMoveMethod);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool LockFile(IntPtr hFile, uint dwFileOffsetLow, uint dwFileOffsetHigh, uint nNumberOfBytesToLockLow, uint nNumberOfBytesToLockHigh);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool UnlockFile(IntPtr hFile, uint dwFileOffsetLow, uint dwFileOffsetHigh, uint nNumberOfBytesToUnlockLow, uint nNumberOfBytesToUnlockHigh);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool FlushFileBuffers(IntPtr hFile);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern int GetCurrentDirectoryW(int nBufferLength, StringBuilder lpBuffer);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern int GetFullPathNameW(string lpFileName, int nBufferLength, StringBuilder lpBuffer, StringBuilder lpFilePart);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern Win32.FileAttributes GetFileAttributesW(StringBuilder lpFileName);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool GetFileAttributesExW(StringBuilder lpFileName, Win32.FileExInfoLevels fInfoLevelId, out Win32.Win32FileAttributeData lpFileInformation);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool CreateDirectoryW(StringBuilder lpPathName, IntPtr lpSecurityAttributes);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool DeleteFileW(StringBuilder lpFileName);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool RemoveDirectoryW(StringBuilder lpPathName);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool SetFileAttributesW(StringBuilder lpFileName, Win32.FileAttributes dwFileAttributes);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr FindFirstFileW(StringBuilder lpFileName, out Win32.Win32FindData lpFindFileData);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool FindNextFileW(IntPtr hFindFile, out Win32.Win32FindData lpFindFileData);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr FindFirstStreamW(StringBuilder lpFileName, Win32.StreamInfoLevels infoLevel, out Win32.Win32FindStreamData lpFindStreamData, uint dwFlags);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool FindNextStreamW(IntPtr hFindStream, out Win32.Win32FindStreamData lpFindStreamData);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool FindClose(IntPtr hFindFile);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool CopyFileW(StringBuilder lpExistingFileName, StringBuilder lpNewFileName, bool bFailIfExists);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool MoveFileW(StringBuilder lpExistingFileName, StringBuilder lpNewFileName);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateEventW")]
        public static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetOverlappedResult(IntPtr hFile, IntPtr overlapped, out uint lpNumberOfBytesTransferred, bool bWait);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetDiskFreeSpaceExW")]
        public static extern bool GetDiskFreeSpaceEx(string lpDirectoryName, out ulong lpFreeBytesAvailable, out ulong lpTotalNumberOfBytes, out ulong lpTotalNumberOfFreeBytes);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern uint GetCompressedFileSizeW(string lpFileName, out uint lpFileSizeHigh);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool GetDiskFreeSpaceW(string lpRootPathName, out uint lpSectorsPerCluster, out uint lpBytesPerSector, out uint lpNumberOfFreeClusters, out uint lpTotalNumberOfClusters);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetFileTime(IntPtr hFile, out FILETIME lpCreationTime, out FILETIME lpLastAccessTime, out FILETIME lpLastWriteTime);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern uint GetModuleFileNameW(IntPtr hModule, StringBuilder lpFilename, uint nSize);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool DeviceIoControl(IntPtr hDevice, int dwIoControlCode, IntPtr inBuffer, int nInBufferSize, IntPtr outBuffer, int nOutBufferSize, out int pBytesReturned, IntPtr lpOverlapped);

        #endregion

        #region advapi32

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "LogonUserW")]
        public static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, Win32.LogonType dwLogonType, Win32.LogonProvider dwLogonProvider, out IntPtr phToken);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "LogonUserExW")]
        public static extern bool LogonUserEx(string lpszUsername, string lpszDomain, string lpszPassword, Win32.LogonType dwLogonType, Win32.LogonProvider dwLogonProvider, out IntPtr phToken, out IntPtr ppLogonSid, IntPtr ppProfileBuffer, IntPtr pdwProfileLength, IntPtr pQuotaLimits);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool DuplicateToken(IntPtr existingTokenHandle, Win32.ImpersonationLevel impersonationLevel, out IntPtr duplicateTokenHandle);

        [DllImport("advapi32.dll")]
        public static extern IntPtr FreeSid(IntPtr pSid);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "LookupAccountSidW")]
        public static extern bool LookupAccountSid(string lpSystemName, byte[] sid, StringBuilder lpName, ref int cchName, StringBuilder lpReferencedDomainName, ref int cchReferencedDomainName, out Win32.SidNameUse peUse);

        #endregion

        #region netapi32

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int NetShareGetInfo(string serverName, string netName, int level, out IntPtr bufPtr);

        [DllImport("netapi32.dll")]
        public static extern int NetApiBufferFree(IntPtr buffer);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "NetProvisionComputerAccount")]
        public static extern uint NetProvisionComputerAccountBinary(string lpDomain, string lpMachineName, string lpMachineAccountOU, string lpDcName, uint dwOptions, out IntPtr pProvisionBinData, out uint pdwProvisionBinDataSize, IntPtr pProvisionTextData);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "NetProvisionComputerAccount")]
        public static extern uint NetProvisionComputerAccountString(string lpDomain, string lpMachineName, string lpMachineAccountOU, string lpDcName, uint dwOptions, IntPtr pProvisionBinData, IntPtr pdwProvisionBinDataSize, out IntPtr pProvisionTextData);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        public static extern uint NetCreateProvisioningPackage(NETSETUP_PROVISIONING_PARAMS pProvisioningParams, IntPtr ppPackageBinData, IntPtr pdwPackageBinDataSize, out IntPtr ppPackageTextData);

        #endregion

        #region peer to peer

        [DllImport("p2p.dll")]
        public static extern int PeerGroupStartup(short wVersionRequested, out PeerNative.PeerVersionData pVersionData);

        [DllImport("p2p.dll")]
        public static extern int PeerGroupShutdown();

        [DllImport("p2p.dll", CharSet = CharSet.Unicode)]
        public static extern int PeerIdentityCreate(string pwzClassifier, string pwzFriendlyName, IntPtr hCryptProv, out string ppwzIdentity);

        [DllImport("p2p.dll", CharSet = CharSet.Unicode)]
        public static extern int PeerIdentityGetDefault(out string ppwzPeerName);

        [DllImport("p2p.dll", CharSet = CharSet.Unicode)]
        public static extern int PeerGroupCreate(ref PeerNative.PeerGroupProperties pProperties, out IntPtr phGroup);

        [DllImport("p2p.dll")]
        public static extern int PeerGroupConnect(IntPtr hGroup);

        [DllImport("p2p.dll")]
        public static extern int PeerGroupClose(IntPtr hGroup);

        [DllImport("p2p.dll", CharSet = CharSet.Unicode)]
        public static extern int PeerGroupEnumMembers(IntPtr hGroup, int dwFlags, string pwzIdentity, out IntPtr phPeerEnum);

        [DllImport("p2p.dll")]
        public static extern int PeerGetNextItem(IntPtr hPeerEnum, ref uint pCount, out IntPtr pppvItems);

        [DllImport("p2p.dll")]
        public static extern int PeerEndEnumeration(IntPtr hPeerEnum);

        [DllImport("p2p.dll")]
        public static extern int PeerGroupGetStatus(IntPtr hGroup, out PeerNative.PeerGroupStatus pdwStatus);

        [DllImport("p2pgraph.dll")]
        public static extern int PeerGraphStartup(short wVersionRequested, out PeerNative.PeerVersionData pVersionData);

        [DllImport("p2pgraph.dll")]
        public static extern int PeerGraphShutdown();

        [DllImport("p2pgraph.dll", CharSet = CharSet.Unicode)]
        public static extern int PeerGraphCreate(ref PeerNative.PeerGraphProperties pGraphProperties, string pwzDatabaseName, IntPtr pSecurityInterface, out IntPtr phGraph);

        [DllImport("p2pgraph.dll", CharSet = CharSet.Unicode)]
        public static extern int PeerGraphOpen(string pwzGraphId, string pwzPeerId, string pwzDatabaseName, IntPtr pSecurityInterface, uint cRecordTypeSyncPrecedence, IntPtr pRecordTypeSyncPrecedence, out IntPtr phGraph);

        [DllImport("p2pgraph.dll")]
        public static extern int PeerGraphListen(IntPtr hGraph, PeerNative.PeerGraphScope dwScope, int dwScopeId, short wPort);

        [DllImport("p2pgraph.dll")]
        public static extern int PeerGraphClose(IntPtr hGraph);

        [DllImport("p2pgraph.dll", CharSet = CharSet.Unicode)]
        public static extern int PeerGraphEnumNodes(IntPtr hGraph, string pwzPeerId, out IntPtr phPeerEnum);

        [DllImport("p2pgraph.dll")]
        public static extern int PeerGraphGetNextItem(IntPtr hPeerEnum, ref uint pCount, out IntPtr pppvItems);

        [DllImport("p2pgraph.dll")]
        public static extern int PeerGraphEndEnumeration(IntPtr hPeerEnum);

        [DllImport("p2pgraph.dll")]
        public static extern int PeerGraphGetStatus(IntPtr hGraph, out PeerNative.PeerGraphStatus pdwStatus);

        [DllImport("p2pgraph.dll")]
        public static extern int PeerGraphGetNodeInfo(IntPtr hGraph, ulong ullNodeId, out PeerNative.PeerNodeInfo ppNodeInfo);

        [DllImport("p2pgraph.dll", CharSet = CharSet.Unicode)]
        public static extern int PeerGraphDelete(string pwzGraphId, string pwzPeerId, string pwzDatabaseName);

        #endregion
    }
}
