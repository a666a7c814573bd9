using System;
using System.Runtime.InteropServices;

namespace Ralsalia.Desktop.Notification.Win7
{
    /// <summary>
    /// Progress states of a taskbar button (ShObjIdl.h).
    /// </summary>
    [Flags]
    public enum TBPFLAG
    {
        TBPF_NOPROGRESS = 0,
        TBPF_INDETERMINATE = 0x1,
        TBPF_NORMAL = 0x2,
        TBPF_ERROR = 0x4,
        TBPF_PAUSED = 0x8
    }

    /// <summary>
    /// Reserved argument of ITaskbarList3::SetTabActive; always 0.
    /// </summary>
    public enum TaskbarTabButtonState
    {
        None = 0
    }

    /// <summary>
    /// A thumbnail toolbar button (THUMBBUTTON in ShObjIdl.h).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct THUMBBUTTON
    {
        public uint dwMask;
        public uint iId;
        public uint iBitmap;
        public IntPtr hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szTip;
        public uint dwFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    /// <summary>
    /// The shell's TaskbarList coclass (CLSID_TaskbarList).
    /// </summary>
    [ComImport]
    [Guid("56FDF344-FD6D-11d0-958A-006097C9A090")]
    [ClassInterface(ClassInterfaceType.None)]
    public class CTaskbarList
    {
    }
}
