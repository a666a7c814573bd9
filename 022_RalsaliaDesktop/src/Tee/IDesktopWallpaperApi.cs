/*
 * Wallpaper queries for one monitor by id, monitor enumeration by index, and a legacy wallpaper
 * lookup.
 */
namespace Ralsalia.Desktop.Tee
{
    public interface IDesktopWallpaperApi
    {
        string GetWallpaper(string monitorId);
        string GetMonitorId(uint monitorIndex);
        uint GetMonitorsCount();
        string GetWallpaperLegacy();
    }
}
