using System;
using System.Runtime.InteropServices;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace Ralsalia.Desktop.Common
{
    /// <summary>
    /// Windows API constants, flags and structures that the desktop interfaces pass to and from the
    /// native wrappers, with the values the Windows SDK gives them.
    /// </summary>
    public static class Win32Defs
    {
        /// <summary>
        /// The predefined HKEY_LOCAL_MACHINE root handle (0x80000002, sign-extended on 64 bit).
        /// </summary>
        public static readonly IntPtr HKEY_LOCAL_MACHINE = new IntPtr(unchecked((int)0x80000002u));
        public static readonly IntPtr HKEY_USERS = new IntPtr(unchecked((int)0x80000003u));
        public const int ERROR_INVALID_FUNCTION = 1;
        public const uint FILE_ATTRIBUTE_ENCRYPTED = 0x4000;
        public const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
        public const int CSIDL_COMMON_APPDATA = 35;
        public const uint FILE_ATTRIBUTE_NORMAL = 0x80;
        public const uint FILE_ATTRIBUTE_REPARSE_POINT = 0x400;

        [Flags]
        public enum FILE_ACCESS : uint { FILE_GENERIC_READ = 0x120089, FILE_GENERIC_WRITE = 0x120116 }

        [Flags]
        public enum FILE_SHARE : uint { FILE_SHARE_READ = 1, FILE_SHARE_WRITE = 2, FILE_SHARE_DELETE = 4, ALL = 7 }

        public enum CREATION_DISPOSITION : uint { CREATE_ALWAYS = 2, OPEN_EXISTING = 3 }

        /// <summary>
        /// Registry key access rights (REGSAM).
        /// </summary>
        [Flags]
        public enum RegSAM : uint
        {
            AllAccess = 0x000F003F,
            Read = 0x00020019,
            Write = 0x00020006,
            QueryValue = 0x0001,
            SetValue = 0x0002,
            EnumerateSubKeys = 0x0008,
            Notify = 0x0010,
            ReadControl = 0x00020000,
        }

        /// <summary>
        /// Registry value types (REG_*), numbered as the native type field of a value.
        /// </summary>
        public enum RegValueType
        {
            REG_SZ = 1,
            REG_EXPAND_SZ = 2,
            REG_BINARY = 3,
            REG_DWORD = 4,
            REG_DWORD_BIG_ENDIAN = 5,
            REG_MULTI_SZ = 7,
            REG_QWORD = 11,
        }

        /// <summary>
        /// Options of RegCreateKeyEx and RegOpenKeyEx.
        /// </summary>
        [Flags]
        public enum RegOption : uint
        {
            BACKUP_RESTORE = 0x4,
            OPEN_LINK = 0x8,
        }

        public enum Win32ErrorCode
        {
            ERROR_FILE_NOT_FOUND = 2,
        }

        [Flags]
        public enum SECURITY_INFORMATION : uint
        {
        }

        [Flags]
        public enum REASON_FLAGS : uint
        {
            ENGINEERING_REBOOT_FLAG = 0x80000000, // SHTDN_REASON_FLAG_PLANNED
        }

        [Flags]
        public enum EXECUTION_STATE : uint
        {
            ES_SYSTEM_REQUIRED = 0x00000001,
            ES_CONTINUOUS = 0x80000000,
        }

        public enum Win32PriorityClass : uint
        {
            NORMAL_PRIORITY_CLASS = 0x00000020,
            BELOW_NORMAL_PRIORITY_CLASS = 0x00004000,
            PROCESS_MODE_BACKGROUND_BEGIN = 0x00100000,
            PROCESS_MODE_BACKGROUND_END = 0x00200000,
        }

        public enum FILE_INFORMATION_CLASS
        {
            FileAltNameInformation = 21,
        }

        public enum RpcAuthnLevel
        {
            PktPrivacy = 6,
        }

        public enum RpcImpLevel
        {
            Identify = 2,
        }

        [Flags]
        public enum EoAuthnCap
        {
            None = 0,
        }

        public enum SERVICE_TYPE : uint
        {
            Win32OwnProcess = 0x10,
        }

        public enum SERVICE_START : uint
        {
            AutoStart = 2,
        }

        public enum SERVICE_ERROR : uint
        {
            DontAbortIfCannotLoad = 1, // SERVICE_ERROR_NORMAL: logged, boot goes on
        }

        /// <summary>
        /// One entry of a directory listing (WIN32_FIND_DATA).
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct FileSystemEntryInfo
        {
            public uint dwFileAttributes;
            public FILETIME ftCreationTime, ftLastAccessTime, ftLastWriteTime;
            public uint nFileSizeHigh, nFileSizeLow, dwReserved0, dwReserved1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string cFileName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)] public string cAlternateFileName;
        }

        public struct LUID
        {
            public uint LowPart;
            public int HighPart;
        }

        public struct TOKEN_PRIVILEGES
        {
            public uint PrivilegeCount;
            public LUID_AND_ATTRIBUTES ShutdownPrivilege, BackupPrivilege, RestorePrivilege, SecurityPrivilege,
                TakeOwnershipPrivilege, ManageVolumePrivilege, CreateSymbolsLinkPrivilege, LoadDriverPrivilege;
        }

        public struct IO_STATUS_BLOCK
        {
            public IntPtr Status;
            public IntPtr Information;
        }

        public struct BY_HANDLE_FILE_INFORMATION
        {
            public uint FileAttributes;
            public FILETIME CreationTime, LastAccessTime, LastWriteTime;
            public uint VolumeSerialNumber, FileSizeHigh, FileSizeLow, NumberOfLinks, FileIndexHigh, FileIndexLow;
        }

        public struct USER_INFO_1
        {
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]

        public struct STARTUPINFO
        {
            public int cb;
            public string lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        public struct PROCESS_INFORMATION
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]

        public struct OSVERSIONINFOEX
        {
            public int dwOSVersionInfoSize, dwMajorVersion, dwMinorVersion, dwBuildNumber, dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szCSDVersion;
            public short wServicePackMajor, wServicePackMinor, wSuiteMask;
            public ProductType wProductType;
            public byte wReserved;
        }

        public struct OBJECT_DIRECTORY_INFORMATION
        {
        }
        public const int MAX_PATH = 260;
        public const int MAX_VALUE_NAME = 16383;
        public const uint INFINITE = 0xFFFFFFFF;
        public const uint WAIT_OBJECT_0 = 0;
        public const uint CREATE_SUSPENDED = 0x00000004;
        public const uint TOKEN_QUERY = 0x0008;
        public const uint TOKEN_ADJUST_PRIVILEGES = 0x0020;
        public const uint SE_PRIVILEGE_ENABLED = 0x00000002;
        public const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";
        public const string SE_BACKUP_NAME = "SeBackupPrivilege";
        public const string SE_RESTORE_NAME = "SeRestorePrivilege";
        public const string SE_SECURITY_NAME = "SeSecurityPrivilege";
        public const string SE_TAKE_OWNERSHIP_NAME = "SeTakeOwnershipPrivilege";
        public const string SE_MANAGE_VOLUME_NAME = "SeManageVolumePrivilege";
        public const string SE_LOAD_DRIVER_NAME = "SeLoadDriverPrivilege";


        public enum ProductType : byte
        {
            VER_NT_WORKSTATION = 1
        }

        public enum STORAGE_BUS_TYPE
        {
            BusTypeUnknown = 0
        }


        public struct LUID_AND_ATTRIBUTES
        {
            public LUID Luid;
            public uint Attributes;
        }

        public struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }

        public struct VS_FIXEDFILEINFO
        {
            public uint dwSignature;
            public uint dwStrucVersion;
            public uint dwFileVersionMS;
            public uint dwFileVersionLS;
            public uint dwProductVersionMS;
            public uint dwProductVersionLS;
            public uint dwFileFlagsMask;
            public uint dwFileFlags;
            public uint dwFileOS;
            public uint dwFileType;
            public uint dwFileSubtype;
            public uint dwFileDateMS;
            public uint dwFileDateLS;
        }

        [DllImport("kernel32.dll")]
        public static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool OpenProcessToken(IntPtr ProcessHandle, uint DesiredAccess, out IntPtr TokenHandle);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool LookupPrivilegeValueW(string lpSystemName, string lpName, out LUID lpLuid);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool AdjustTokenPrivileges(IntPtr TokenHandle, bool DisableAllPrivileges, ref TOKEN_PRIVILEGES NewState,
            uint BufferLength, IntPtr PreviousState, IntPtr ReturnLength);

        [DllImport("ole32.dll")]
        public static extern int CoInitializeSecurity(IntPtr pSecDesc, int cAuthSvc, IntPtr asAuthSvc, IntPtr pReserved1,
            RpcAuthnLevel dwAuthnLevel, RpcImpLevel dwImpLevel, IntPtr pAuthList, EoAuthnCap dwCapabilities, IntPtr pReserved3);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SystemParametersInfo(uint uiAction, uint uiParam, System.Text.StringBuilder pvParam, uint fWinIni);
    }
}
