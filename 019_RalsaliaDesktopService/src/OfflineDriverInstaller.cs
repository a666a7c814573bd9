using System;
using System.ComponentModel;
using System.Text;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Adds, removes, publishes and unpublishes driver packages in the driver store of an offline
    /// Windows volume, through the driver store library that LoadDriverStoreLib loads.
    /// </summary>
    public static class OfflineDriverInstaller
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(OfflineDriverInstaller));

        private const uint ImportFlagNone = 0;
        private const uint ImportFlagInbox = 0x00000008;
        private const uint DeleteFlagNone = 0;
        private const uint DeleteFlagInbox = 0x00000008;
        private const ushort ArchitectureX86 = 0;
        private const ushort ArchitectureAmd64 = 9;
        private const int MaxPath = 260;

        public static void LoadDriverStoreLib(string libraryPath)
        {
            UtilityWrapper.LoadDriverStoreLib(libraryPath);
        }

        public static void OfflineInstallDriverPackage(string volumeRootPath, string infPath, bool isInbox, bool is64)
        {
            var location = new StringBuilder(MaxPath);
            uint size = MaxPath;
            uint status = UtilityWrapper.DriverStoreOfflineAddDriverPackageW(infPath,
                isInbox ? ImportFlagInbox : ImportFlagNone, 0, is64 ? ArchitectureAmd64 : ArchitectureX86,
                IntPtr.Zero, location, ref size, SystemRoot(volumeRootPath), volumeRootPath);
            Check(status, "add", infPath);
            logger.InfoFormat("Driver package {0} added as {1}", infPath, location);
        }

        public static void OfflineUninstallDriverPackage(string volumeRootPath, string infInOfflineFileRepository, bool isInbox)
        {
            uint status = UtilityWrapper.DriverStoreOfflineDeleteDriverPackageW(infInOfflineFileRepository,
                isInbox ? DeleteFlagInbox : DeleteFlagNone, IntPtr.Zero, SystemRoot(volumeRootPath), volumeRootPath);
            Check(status, "delete", infInOfflineFileRepository);
        }

        public static void OfflinePublishInboxDriver(string volumeRootPath, string infInOfflineFileRepository)
        {
            WithStore(volumeRootPath, store =>
            {
                var published = new StringBuilder(MaxPath);
                uint publishStatus;
                Check(UtilityWrapper.DriverStorePublishW(store, infInOfflineFileRepository, 0, published, MaxPath, out publishStatus),
                    "publish", infInOfflineFileRepository);
            });
        }

        public static void OfflineUnpublishInboxDriver(string volumeRootPath, string infInOfflineFileRepository)
        {
            WithStore(volumeRootPath, store =>
            {
                var published = new StringBuilder(MaxPath);
                uint publishStatus;
                Check(UtilityWrapper.DriverStoreUnpublishW(store, infInOfflineFileRepository, 0, published, MaxPath, out publishStatus),
                    "unpublish", infInOfflineFileRepository);
            });
        }

        private static void WithStore(string volumeRootPath, Action<IntPtr> action)
        {
            IntPtr store = UtilityWrapper.DriverStoreOpenW(SystemRoot(volumeRootPath), volumeRootPath, 0, IntPtr.Zero);
            if (store == IntPtr.Zero)
            {
                throw new Win32Exception(String.Format("Cannot open the driver store of {0}", volumeRootPath));
            }
            try
            {
                action(store);
            }
            finally
            {
                UtilityWrapper.DriverStoreClose(store);
            }
        }

        private static string SystemRoot(string volumeRootPath)
        {
            return PathUtils.FullPath(volumeRootPath, "Windows");
        }

        private static void Check(uint status, string action, string infPath)
        {
            if (status != 0)
            {
                throw new Win32Exception((int)status, String.Format("Driver store {0} of {1} failed", action, infPath));
            }
        }
    }
}
