using System;
using System.Runtime.InteropServices;
using System.Text;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Notification
{
    /// <summary>
    /// The desktop wallpapers: per monitor through the shell's IDesktopWallpaper (Windows 8 and
    /// later), or the single wallpaper of older Windows through SystemParametersInfo.
    /// </summary>
    public class DesktopWallpaperApi : IDesktopWallpaperApi
    {
        private const uint SPI_GETDESKWALLPAPER = 0x0073;

        public string GetWallpaper(string monitorId)
        {
            string wallpaper;
            Marshal.ThrowExceptionForHR(Create().GetWallpaper(monitorId, out wallpaper));
            return wallpaper;
        }

        public string GetMonitorId(uint monitorIndex)
        {
            string monitorId;
            Marshal.ThrowExceptionForHR(Create().GetMonitorDevicePathAt(monitorIndex, out monitorId));
            return monitorId;
        }

        public uint GetMonitorsCount()
        {
            uint count;
            Marshal.ThrowExceptionForHR(Create().GetMonitorDevicePathCount(out count));
            return count;
        }

        public string GetWallpaperLegacy()
        {
            var path = new StringBuilder(260);
            if (!SystemParametersInfo(SPI_GETDESKWALLPAPER, (uint)path.Capacity, path, 0))
            {
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }

            return path.ToString();
        }

        private static IDesktopWallpaper Create()
        {
            return (IDesktopWallpaper)new DesktopWallpaperClass();
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, StringBuilder pvParam, uint fWinIni);

        /// <summary>
        /// The first methods of IDesktopWallpaper (ShObjIdl.h), in vtable order.
        /// </summary>
        [ComImport]
        [Guid("B92B56A9-8B55-4E14-9A89-0199BBB6F93B")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IDesktopWallpaper
        {
            [PreserveSig]
            int SetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string monitorId, [MarshalAs(UnmanagedType.LPWStr)] string wallpaper);

            [PreserveSig]
            int GetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string monitorId, [MarshalAs(UnmanagedType.LPWStr)] out string wallpaper);

            [PreserveSig]
            int GetMonitorDevicePathAt(uint monitorIndex, [MarshalAs(UnmanagedType.LPWStr)] out string monitorId);

            [PreserveSig]
            int GetMonitorDevicePathCount(out uint count);
        }

        [ComImport]
        [Guid("C2CF3110-460E-4fc1-B9D0-8A1C0C9CC4BD")]
        private class DesktopWallpaperClass
        {
        }
    }
}
