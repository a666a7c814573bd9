/*
 * Collects the file paths of the current desktop wallpapers through the wallpaper API taken from
 * T.Self. On Windows 8 or later it walks every monitor index, looks up the monitor id and then
 * that monitor's wallpaper, and gathers the distinct non-empty paths. On earlier systems it reads
 * the single legacy wallpaper. Each API call is wrapped so that a DesktopWallpaperApiException
 * becomes null or zero instead of propagating.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;
using Ralsalia.Common;


namespace Ralsalia.Desktop.Notification {
    /// <summary>
    /// Knows how to enumerate all possible monitors/wallpapers.
    /// Supports multi monitors on win8 and later
    /// </summary>
    public class WallpaperEnumerator {
        /// <summary>
        /// Assigned from T.Self when the instance is created; as a public field it can be
        /// reassigned before enumeration.
        /// </summary>
        public IDesktopWallpaperApi desktopWallpaperApi = T.Self.GetDesktopWallpaperApi();

        public string[] GetCurrentWallpaperPaths() {
            // Callers must handle both null and an empty array. Null comes back when no wallpaper
            // or monitor is found, and on Windows 8 or later an empty array comes back when
            // monitors exist but none yield a wallpaper.
            if (Win8OrLater()) {
                return GetWallpapersForWin8OrLater();
            }
            return GetWallpapersForWin7OrEarlier();
        }
        private string[] GetWallpapersForWin7OrEarlier() {
            try{
                string result = desktopWallpaperApi.GetWallpaperLegacy();
                if (String.IsNullOrEmpty(result)) {
                    return null;
                }
                return new string[] { result };
            }catch (DesktopWallpaperApiException) {
                return null;
            }
        }

        private string[] GetWallpapersForWin8OrLater() {
            uint monitorsCount = SafeGetMonitorsCount();
            if (monitorsCount == 0) {
                return null;
            }

            // The set drops duplicates, so two monitors sharing one image give a single path; the
            // result order follows set enumeration, not monitor index.
            HashSet<string> currentWallpaperPaths = new HashSet<string>();
            for (uint monitorIndex = 0; monitorIndex < monitorsCount; monitorIndex++) {
                string monitorId = SafeGetMonitorId(monitorIndex);
                // A monitor whose id lookup fails or returns empty is skipped rather than ending
                // the loop.
                if (String.IsNullOrEmpty(monitorId)){
                    continue;
                }

                string wallpaper = SefeGetWallpaperWin8OrLater(monitorId);
                if (!String.IsNullOrEmpty(wallpaper)) {
                    currentWallpaperPaths.Add(wallpaper);
                }
            }
            return currentWallpaperPaths.ToArray();
        }

        private string SafeGetMonitorId(uint monitorIndex) {
            try {
                return desktopWallpaperApi.GetMonitorId(monitorIndex);
            } catch (DesktopWallpaperApiException) {
                return null;
            }
        }

        private string SefeGetWallpaperWin8OrLater(string monitorId) {
            try {
                return desktopWallpaperApi.GetWallpaper(monitorId);
            } catch(DesktopWallpaperApiException) {
                return null;
            }
        }

        private uint SafeGetMonitorsCount() {
            try {
                return desktopWallpaperApi.GetMonitorsCount();
            } catch(DesktopWallpaperApiException) {
                return 0;
            }
        }

        private static bool Win8OrLater() {
            return OsVersionUtils.IsWin8OrLaterAnyBitness(T.Self.GetOsVersion());
        }
    }
}
