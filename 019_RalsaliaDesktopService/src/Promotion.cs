/*
 * Fetches an installer bundle to a temporary path and, for a full promotion, runs it. Go deletes
 * leftover upgrade logs and bundles, downloads the bundle, optionally announces the upgrade and
 * waits, then launches the bundle through Self.ShellExecuteTillQuit with a timeout. DownloadOnly
 * skips the cleanup, announcement and launch and just returns the downloaded file's path.
 */
using static Ralsalia.Desktop.T;
using Ralsalia.Desktop.Common;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Desktop.Notification;

namespace Ralsalia.Desktop.Service
{
    public class Promotion
    {
        private string bundleFile;

        public static void Go()
        {
            new Promotion().Promote();
        }

        public static string DownloadOnly()
        {
            Promotion internalPromotion = new Promotion();

            internalPromotion.DownloadInstaller();

            return internalPromotion.bundleFile;
        }

        private Promotion()
        {
            GenerateBundleFilePath();
        }

        private void GenerateBundleFilePath()
        {
            // The bundle path is the temp name with an underscore and the fixed bundle file name
            // appended; a temp name T becomes T_ followed by that name.
            string tempDir = Self.GetTempFileName();

            bundleFile = string.Format("{0}_{1}", tempDir, "MirageBundle.exe");
        }

        private void Promote()
        {
            DeleteSuperflousUpgradeFiles();

            DownloadInstaller();

            if(Self.GetConfiguration().GetConfigBool("showUpgradeBalloon"))
            {
                AnnounceUpgradeAndSleep();
            }

            ForkInstaller();
        }

        private static void DeleteSuperflousUpgradeFiles()
        {
            Self.DeleteSuperflousUpgradeLogs();
            Self.DeleteSuperflousUpgradeBundles();
        }

        private void AnnounceUpgradeAndSleep()
        {
            Self.GetSafeNotifier().Announce(Announcement.Upgrading, "");

            // The wait length comes from preUpgradeBalloonInterval and applies only when the
            // upgrade balloon is enabled.
            int sleepTime = Self.GetConfiguration().GetConfigInt("preUpgradeBalloonInterval");

            Self.Sleep(sleepTime);
        }

        private void DownloadInstaller()
        {
            IGofer gofer = Self.CreateGofer();
            gofer.DownloadInstaller(bundleFile);
        }

        private void ForkInstaller()
        {
            string args = string.Empty;
            Self.ShellExecuteTillQuit(null, Common.EventCodes.MajorCode.UPGRADE_MIRAGE, bundleFile, args, Operational.SelfUpgradeTimeSpan, false);
        }
    }
}
