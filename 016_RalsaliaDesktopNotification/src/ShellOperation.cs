/*
 * Moves files through the Windows shell, opens a file with a chosen ProgID's handler, and resolves
 * known-folder paths, all via P/Invoke into shell32. MoveViaShell fills an SHFILEOPSTRUCT, calls
 * SHFileOperationW and turns a nonzero result into a Win32Exception whose message comes from
 * GetErrorString. GetErrorString wraps UnsafeGetErrorString so that building the message never
 * throws itself. The managed SHGetKnownFolderPath overload hides the native string pointer: it
 * copies the path into a managed string and frees the native buffer.
 */
namespace Ralsalia.Desktop.Notification
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Runtime.InteropServices;

    using T = Desktop.T;
    using Ralsalia.Common.Logger;

    public class ShellOperation
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ShellOperation));

        /// <summary>
        /// Known-folder ID that UserProfileFetcher asks for only on Windows 8 or later.
        /// </summary>
        public static readonly Guid FOLDERID_SkyDrive = new Guid("A52BBA46-E9E1-435f-B3D9-28DAA648C0F6");

        #region SHFileOperation

        public const ushort FOF_NOCONFIRMMKDIR = 0x0200;
        public const ushort FOF_NOERRORUI = 0x0400;

        public const ushort FOF_NOCONFIRMATION = 0x0010;

        /// <summary>
        /// Don't display a progress dialog box.
        /// </summary>
        public const ushort FOF_SILENT = 0x0004;

        /// <summary>
        /// Union of the four flags above, 0x0614: no confirmation prompts, no error dialogs, no
        /// prompt to create directories and no progress dialog; MoveViaShell uses it when no shell
        /// UI is wanted.
        /// </summary>
        public const ushort FOF_NO_UI = 0x0010 | 0x0400 | 0x0200 | 0x0004; // 1556

        /// <summary>
        /// Values for the wFunc field; MoveViaShell is the only caller, and it uses only FO_MOVE.
        /// </summary>
        private enum FILEOP_ACTION : uint
        {
            FO_MOVE = 0x0001,
            FO_COPY = 0x0002,
            FO_DELETE = 0x0003,
            FO_RENAME = 0x0004
        }

        /// <summary>
        /// msdn: http://msdn.microsoft.com/en-us/library/bb759795.aspx
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEOPSTRUCT
        {
            /// <summary>
            /// Window that owns any dialog the shell shows during the operation.
            /// </summary>
            public IntPtr hwnd;
            public FILEOP_ACTION wFunc;
            /// <summary>
            /// Both path fields are lists that the shell reads up to a double null, so callers must
            /// append an extra '\0' beyond the one the marshaller adds.
            /// </summary>
            public string pFrom;
            public string pTo;
            public ushort fFlags;
            /// <summary>
            /// Written back by the shell when the user cancels part of the operation;
            /// UnsafeGetErrorString checks it before anything else.
            /// </summary>
            public bool fAnyOperationsAborted;
            public IntPtr hNameMappings;
            public string lpszProgressTitle;
        }

        /// <summary>
        /// Passed by ref so the shell's write to fAnyOperationsAborted reaches the caller's struct;
        /// a return of 0 means success.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHFileOperationW(ref SHFILEOPSTRUCT lpFileOp);

        /// <summary>
        /// msdn: http://msdn.microsoft.com/en-us/library/bb762154.aspx
        /// </summary>
        private struct SHELLEXECUTEINFO
        {
            /// <summary>
            /// Must hold the struct's own size before the call; ShellExecuteWithProgId fills it
            /// from Marshal.SizeOf.
            /// </summary>
            public int cbSize;
            public uint fMask;
            public IntPtr hwnd;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpVerb;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpFile;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpParameters;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpDirectory;
            public int nShow;
            public IntPtr hInstApp;
            public IntPtr lpIDList;
            /// <summary>
            /// Read by the shell only when fMask contains SEE_MASK_CLASSNAME; it names the ProgID
            /// whose association opens lpFile.
            /// </summary>
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpClass;
            public IntPtr hkeyClass;
            public uint dwHotKey;
            public IntPtr hIcon;
            public IntPtr hProcess;
        }

        /// <summary>
        /// Returns false when the shell cannot launch the file.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        private static extern bool ShellExecuteEx(ref SHELLEXECUTEINFO lpExecInfo);

#pragma warning disable 1591 // Doc
        private enum ShowCommands : int
        {
            SW_HIDE = 0,
            SW_SHOWNORMAL = 1,
            SW_NORMAL = 1,
            SW_SHOWMINIMIZED = 2,
            SW_SHOWMAXIMIZED = 3,
            SW_MAXIMIZE = 3,
            SW_SHOWNOACTIVATE = 4,
            SW_SHOW = 5,
            SW_MINIMIZE = 6,
            SW_SHOWMINNOACTIVE = 7,
            SW_SHOWNA = 8,
            SW_RESTORE = 9,
            SW_SHOWDEFAULT = 10,
            SW_FORCEMINIMIZE = 11,
            SW_MAX = 11
        }
#pragma warning restore 1591 // Doc

        /// <summary>
        /// Tells ShellExecuteEx to take the handler from lpClass instead of from the file's
        /// extension.
        /// </summary>
        private const int SEE_MASK_CLASSNAME = 1;

        public const uint S_OK = 0x00000000;

        /// <summary>
        /// Always specify SHCNF_IDLIST flag
        /// </summary>
        public const int SHCNF_IDLIST = 0x0000;

        /// <summary>
        /// Event ID for SHChangeNotify that says file associations changed; with SHCNF_IDLIST both
        /// item pointers are passed as zero.
        /// </summary>
        public const int SHCNE_ASSOCCHANGED = 0x08000000;
        #endregion

        #region SHGetKnownFolderPath
        /// <summary>
        /// http://msdn.microsoft.com/en-us/library/windows/apps/Hh247411.aspx
        /// </summary>
        [DllImport("shell32.dll", SetLastError = true, CharSet = CharSet.Unicode,
        CallingConvention = CallingConvention.StdCall)]
        public static extern int SHGetKnownFolderPath(
        [MarshalAs(UnmanagedType.LPStruct)] Guid rfid,
        uint dwFlags,
        IntPtr hToken, // passing the access token, IntPtr = 0 means current user, don't forget to check UAC, in Win7 maybe return an error because of system folders are virtual folders under windows explorer namespace
        out IntPtr pszPath //!!!! The calling process is responsible for freeing this resource once it is no longer needed by calling CoTaskMemFree. The returned value is NULL if the specified folder does not exist on the system.
        );
        #endregion

        /// <summary>
        /// msdn: http://msdn.microsoft.com/en-us/library/bb762118.aspx
        /// The SHChangeNotify function notifies the system that an event has occurred.
        /// </summary>
        [DllImport("Shell32.dll", CharSet = CharSet.Unicode, SetLastError = true,
        CallingConvention = CallingConvention.StdCall)]
        public static extern void SHChangeNotify(
        int wEventId,
        Int32 uFlags,
        IntPtr dwItem1,
        IntPtr dwItem2);

        /// <summary>
        /// Takes the UI choice from the boolean configuration key SilentFileLevelRestoreShellUI:
        /// true suppresses all shell dialogs through FOF_NO_UI.
        /// </summary>
        public static void MoveViaShell(string source, string target)
        {
            bool noShellUi = T.Self.GetConfiguration().GetConfigBool("SilentFileLevelRestoreShellUI");
            MoveViaShell(source, target, noShellUi);
        }

        /// <summary>
        /// Moves source to target in one shell call; with noShellUi false the flags are 0, so the
        /// shell may prompt, show progress and report errors itself.
        /// </summary>
        public static void MoveViaShell(string source, string target, bool noShellUi)
        {
            logger.DebugFormat("MoveViaShell {0}, {1}, {2}", source, target, noShellUi);
            // Each path gets an extra '\0' so the marshalled string ends in the double null the
            // API needs; only one path goes in each list. The owner window is this process's main
            // window, which is IntPtr.Zero when it has none.
            var op = new SHFILEOPSTRUCT
                     {
                         wFunc = FILEOP_ACTION.FO_MOVE,
                         fFlags = noShellUi ? FOF_NO_UI : (ushort)0,
                         pFrom = source + '\0',
                         pTo = target + '\0',
                         hwnd = Process.GetCurrentProcess().MainWindowHandle
                     };
            int ret = SHFileOperationW(ref op);
            logger.TraceFormat("MoveViaShell completed with {0}", ret);

            // Any nonzero code is a failure; op is read after the call, so its cancel flag
            // reflects what happened.
            if (ret != 0)
            {
                throw new Win32Exception(GetErrorString(ret, op));
            }
        }

        /// <summary>
        /// Never lets an exception escape while building the message: any failure is logged and a
        /// generic text with the raw code is returned.
        /// </summary>
        private static string GetErrorString(int errorCode, SHFILEOPSTRUCT op)
        {
            try
            {
                return UnsafeGetErrorString(errorCode, op);
            }
            catch (Exception e)
            {
                logger.TraceFormat("Error translating error code {0} {1}", errorCode, e);
                return string.Format(NotifyResources.UnknownShellErrorMessage, errorCode);
            }
        }

        /// <summary>
        /// Chooses the message in a fixed order: user cancellation first, then the text
        /// ShellOperationErrors holds for the code, then a generic move-failed text. The code is
        /// formatted as hex with at least two digits, so 5 becomes "0x05" and 0x7C stays "0x7C".
        /// </summary>
        private static string UnsafeGetErrorString(int errorCode, SHFILEOPSTRUCT op)
        {
            string errCodeHex = string.Format("0x{0:X2}", errorCode);

            if (op.fAnyOperationsAborted)
            {
                return string.Format(NotifyResources.OperationCanceledByUserMessage, errCodeHex);
            }

            string err = ShellOperationErrors.GetString(errCodeHex);

            if (err != null)
            {
                return err;
            }

            return string.Format(NotifyResources.MoveOperationFailedMessage, errCodeHex);
        }

        /// <summary>
        /// Opens filePath with the "open" verb of the handler registered for progId rather than the
        /// default one for its extension, showing the window normally; throws Win32Exception when
        /// the launch fails.
        /// </summary>
        public static void ShellExecuteWithProgId(string filePath, string progId)
        {
            var info = new SHELLEXECUTEINFO();
            info.cbSize = Marshal.SizeOf(info);
            info.lpVerb = "open";

            info.lpFile = filePath;
            info.nShow = (int)ShowCommands.SW_SHOW;
            info.fMask = SEE_MASK_CLASSNAME;
            info.lpClass = progId;

            if (!ShellExecuteEx(ref info))
            {
                throw new Win32Exception();
            }
        }

        /// <summary>
        /// Managed form of the import above: on a nonzero HRESULT it returns that code and leaves
        /// pszPath null; on 0 it returns the path as a string.
        /// </summary>
        public static int SHGetKnownFolderPath(Guid rfid,
                    uint dwFlags,
                    IntPtr hToken,
                    out string pszPath)
        {
            pszPath = null;
            IntPtr pPath;
            int hr = SHGetKnownFolderPath(rfid, dwFlags, hToken, out pPath);
            if (hr != 0)
            {
                return hr;
            }

            // The string is copied before the buffer is freed; the API requires the caller to
            // release it with CoTaskMemFree, and reading it after that would touch freed memory.
            pszPath = Marshal.PtrToStringUni(pPath);
            Marshal.FreeCoTaskMem(pPath);
            return hr;
        }
    }
}
