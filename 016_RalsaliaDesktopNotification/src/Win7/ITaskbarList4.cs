/*
 * Declares the COM taskbar interface for .NET interop by flattening the methods of ITaskbarList,
 * ITaskbarList2 and ITaskbarList3 into one IUnknown-based interface. The runtime calls these
 * methods by their position in the interface, so they must stay in exactly this order. Inserting,
 * removing or reordering a method would make a call reach the wrong native method.
 */
using System;
using System.Runtime.InteropServices;

namespace Ralsalia.Desktop.Notification.Win7
{
    /// <summary>
    /// The GUID must match the interface the native object exposes, or the cast from the COM object
    /// to this interface fails.
    /// </summary>
    [ComImport]
    [Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ITaskbarList4
    {
        // ITaskbarList
        void HrInit();

        void AddTab(IntPtr hwnd);

        void DeleteTab(IntPtr hwnd);

        void ActivateTab(IntPtr hwnd);

        void SetActiveAlt(IntPtr hwnd);

        // ITaskbarList2
        void MarkFullscreenWindow(IntPtr hwnd,
            [In] [MarshalAs(UnmanagedType.Bool)] bool fFullscreen);

        // ITaskbarList3
        void SetProgressValue(IntPtr hwnd, ulong ullCompleted, ulong ullTotal);

        void SetProgressState(IntPtr hwnd, TBPFLAG tbpFlags);

        void RegisterTab(IntPtr hwndTab, IntPtr hwndMDI);

        void UnregisterTab(IntPtr hwndTab);

        void SetTabOrder(IntPtr hwndTab, IntPtr hwndInsertBefore);

        void SetTabActive(IntPtr hwndTab, IntPtr hwndMDI, TaskbarTabButtonState dwReserved);

        void ThumbBarAddButtons(IntPtr hwnd, uint cButtons, THUMBBUTTON[] pButtons);

        void ThumbBarUpdateButtons(IntPtr hwnd, uint cButtons, THUMBBUTTON[] pButtons);

        void ThumbBarSetImageList(IntPtr hwnd, IntPtr hwndMDI);

        void SetOverlayIcon(IntPtr hwnd, IntPtr hwndMDI,
            [In] [MarshalAs(UnmanagedType.LPWStr)] string pszDescription);

        void SetThumbnailTooltip(IntPtr hwnd,
            [In] [MarshalAs(UnmanagedType.LPWStr)] string pszTip);

        void SetThumbnailClip(IntPtr hwnd, RECT prcClip);
    }
}
