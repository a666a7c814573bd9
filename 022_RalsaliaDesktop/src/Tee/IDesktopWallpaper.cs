/*
 * COM interop view of an IUnknown-based wallpaper interface. PreserveSig makes each method return
 * its HRESULT as UInt32, where 0 means success, instead of throwing.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace Ralsalia.Desktop.Tee
{
    /// <summary>
    /// ComImport methods bind to vtable slots in declaration order, so these four must stay in this
    /// order with nothing inserted before them.
    /// </summary>
    [ComImport, Guid("B92B56A9-8B55-4E14-9A89-0199BBB6F93B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDesktopWallpaper
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        UInt32 SetWallpaper([In] string monitorID, [In] string wallpaper);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        UInt32 GetWallpaper([In] string monitorID, [MarshalAs(UnmanagedType.LPWStr)] out string wallpaper);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        UInt32 GetMonitorDevicePathAt([In] UInt32 monitorIndex, [MarshalAs(UnmanagedType.LPWStr)] out string monitorID);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        UInt32 GetMonitorDevicePathCount(out UInt32 count);
    }
}
