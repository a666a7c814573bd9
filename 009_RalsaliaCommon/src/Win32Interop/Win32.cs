using System;
using System.Runtime.InteropServices;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace Ralsalia.Common.Win32Interop
{
    /// <summary>
    /// Constants, flags and structures of the Windows API calls in Win32Imports, with the values
    /// the Windows SDK gives them.
    /// </summary>
    public static class Win32
    {
        public static readonly IntPtr InvalidHandleValue = new IntPtr(-1);

        public const int ErrorFileNotFound = 2;
        public const int ErrorPathNotFound = 3;
        public const int ErrorAccessDenied = 5;
        public const int ErrorNoMoreFiles = 18;
        public const int ErrorBadNetpath = 53;
        public const int ErrorAlreadyExists = 183;

        public const uint STATUS_SUCCESS = 0x00000000;
        public const uint STATUS_OBJECT_NAME_NOT_FOUND = 0xC0000034;

        /// <summary>
        /// Win32 error codes that the file system wrappers compare GetLastError results with.
        /// </summary>
        public static class Errors
        {
            public const int ERROR_INVALID_NAME = 123;
            public const int ERROR_DIR_NOT_EMPTY = 145;
            public const int ERROR_DIRECTORY = 267;
            public const int ERROR_UNRECOGNIZED_VOLUME = 1005;
        }

        [Flags]
        public enum FileAccess : uint
        {
            ReadData = 0x0001,
            WriteData = 0x0002,
            AppendData = 0x0004,
            ReadEA = 0x0008,
            WriteEA = 0x0010,
            ReadAttributes = 0x0080,
            WriteAttributes = 0x0100,
            ReadControl = 0x00020000,
            Synchronize = 0x00100000,
            GenericWrite = 0x40000000,
            GenericRead = 0x80000000
        }

        [Flags]
        public enum FileShare : uint
        {
            None = 0,
            Read = 1,
            Write = 2,
            Delete = 4
        }

        /// <summary>
        /// The values equal those of System.IO.FileMode up to Truncate, so a FileMode casts to it.
        /// </summary>
        public enum CreationDisposition : uint
        {
            CreateNew = 1,
            CreateAlways = 2,
            OpenExisting = 3,
            OpenAlways = 4,
            TruncateExisting = 5
        }

        /// <summary>
        /// File attributes and CreateFile flags share this one DWORD.
        /// </summary>
        [Flags]
        public enum FileAttributes : uint
        {
            Directory = 0x00000010,
            Normal = 0x00000080,
            OpenReparsePoint = 0x00200000,
            BackupSemantics = 0x02000000,
            SequentialScan = 0x08000000,
            RandomAccess = 0x10000000,
            Overlapped = 0x40000000,
            InvalidFileAttributes = 0xFFFFFFFF
        }

        [Flags]
        public enum MoveFileFlags : uint
        {
            ReplaceExisting = 0x1
        }

        public enum MoveMethod : uint
        {
            FileBegin = 0,
            FileCurrent = 1,
            FileEnd = 2
        }

        public enum FileExInfoLevels
        {
            GetFileExInfoStandard = 0
        }

        public enum StreamInfoLevels
        {
            FindStreamInfoStandard = 0
        }

        public enum WaitCompletionReason : uint
        {
            WaitObject0 = 0x00000000,
            WaitAbandoned = 0x00000080,
            WaitTimeout = 0x00000102,
            WaitFailed = 0xFFFFFFFF
        }

        public enum LogonType
        {
            Interactive = 2,
            Network = 3,
            Batch = 4,
            Service = 5,
            Unlock = 7,
            NetworkCleartext = 8,
            NewCredentials = 9
        }

        public enum LogonProvider
        {
            Default = 0,
            WinNT50 = 3
        }

        public enum ImpersonationLevel
        {
            SecurityAnonymous = 0,
            SecurityIdentification = 1,
            SecurityImpersonation = 2,
            SecurityDelegation = 3
        }

        public enum SidNameUse
        {
            User = 1,
            Group,
            Domain,
            Alias,
            WellKnownGroup,
            DeletedAccount,
            Invalid,
            Unknown,
            Computer
        }

        [Flags]
        public enum NetSetupProvisionTypes : uint
        {
            NETSETUP_PROVISION_REUSE_ACCOUNT = 0x00000002,
            NETSETUP_PROVISION_ROOT_CA_CERTS = 0x00000010
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct Win32FindData
        {
            public FileAttributes dwFileAttributes;
            public FILETIME ftCreationTime;
            public FILETIME ftLastAccessTime;
            public FILETIME ftLastWriteTime;
            public uint nFileSizeHigh;
            public uint nFileSizeLow;
            public uint dwReserved0;
            public uint dwReserved1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string cFileName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
            public string cAlternateFileName;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct Win32FindStreamData
        {
            public long StreamSize;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 296)]
            public string cStreamName;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct Win32FileAttributeData
        {
            public FileAttributes dwFileAttributes;
            public FILETIME ftCreationTime;
            public FILETIME ftLastAccessTime;
            public FILETIME ftLastWriteTime;
            public uint nFileSizeHigh;
            public uint nFileSizeLow;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct NetShareInfo_ShareInfo2
        {
            public string shi2_netname;
            public uint shi2_type;
            public string shi2_remark;
            public uint shi2_permissions;
            public uint shi2_max_uses;
            public uint shi2_current_uses;
            public string shi2_path;
            public string shi2_passwd;
        }

        // Windows of a dialog: the calls the tools' folder browser makes on the shell's browse
        // dialog and its edit box.

        public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        public delegate int SubclassProc(IntPtr hWnd, uint uMsg, IntPtr wParam, IntPtr lParam, IntPtr uIdSubclass, uint dwRefData);

        public enum DialogBoxMessages : uint
        {
            // WM_NEXTDLGCTL: moves the focus out of a control, backwards when wParam is not zero
            ExitDialog = 0x0028
        }

        [DllImport("user32.dll")]
        public static extern IntPtr GetActiveWindow();

        [DllImport("user32.dll")]
        public static extern IntPtr GetParent(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern int GetDlgCtrlID(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern short GetKeyState(int virtualKey);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool EnumChildWindows(IntPtr hWndParent, EnumWindowsProc callback, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("comctl32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetWindowSubclass(IntPtr hWnd, SubclassProc subclassProc, uint uIdSubclass, uint dwRefData);

        [DllImport("comctl32.dll")]
        public static extern int DefSubclassProc(IntPtr hWnd, uint uMsg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// The shell's memory allocator, which frees the item lists the shell returns.
        /// </summary>
        [ComImport, Guid("00000002-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IMalloc
        {
            [PreserveSig]
            IntPtr Alloc(int cb);

            [PreserveSig]
            IntPtr Realloc(IntPtr pv, int cb);

            [PreserveSig]
            void Free(IntPtr pv);
        }

        public static class Shell32
        {
            public delegate int BrowseCallbackProc(IntPtr hWnd, uint uMsg, IntPtr lParam, IntPtr lpData);

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
            public struct BrowseInfo
            {
                public IntPtr hwndOwner;
                public IntPtr pidlRoot;
                public IntPtr pszDisplayName;
                public string lpszTitle;
                public int ulFlags;
                public BrowseCallbackProc lpfn;
                public IntPtr lParam;
                public int iImage;
            }

            [DllImport("shell32.dll")]
            public static extern int SHGetSpecialFolderLocation(IntPtr hwndOwner, int folder, out IntPtr pidl);

            [DllImport("shell32.dll", CharSet = CharSet.Auto)]
            public static extern IntPtr SHBrowseForFolder(ref BrowseInfo browseInfo);

            [DllImport("shell32.dll", CharSet = CharSet.Auto)]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool SHGetPathFromIDList(IntPtr pidl, System.Text.StringBuilder path);

            [DllImport("shell32.dll")]
            public static extern int SHGetMalloc(out IMalloc malloc);
        }
    }

    /// <summary>
    /// Messages of the shell's browse-for-folder dialog (BFFM_*, the Unicode forms).
    /// </summary>
    public enum BffMessages : uint
    {
        Initialized = 1,
        SelChanged = 2,
        EnableOk = 0x0465,
        SetSelection = 0x0467
    }

    /// <summary>
    /// The messages the browse dialog's edit box is subclassed for.
    /// </summary>
    public enum BffEditMessages : uint
    {
        GetDlgCode = 0x0087,
        KeyDown = 0x0100
    }

    public enum VirtualKeys
    {
        Shift = 0x10
    }

    public enum WindowsMessages : uint
    {
        GETTEXT = 0x000D
    }
}
