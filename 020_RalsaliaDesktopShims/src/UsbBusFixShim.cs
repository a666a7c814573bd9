using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Shims
{
    public class UsbBusFixShim : IOnPreCommit
    {
        public void OnPreCommit(CommitParameters commitParameters)
        {
            // Only DownloadImage and Migration commits that carry a change-set image on an XP
            // software hive are handled.
            if (commitParameters.Operation != CommitOperation.DownloadImage &&
                commitParameters.Operation != CommitOperation.Migration)
            {
                return;
            }
            if (commitParameters.ManifestCatalog.ImageIngredients.ChangeSetImage == null)
            {
                // Not an upgrade scenario.
                return;
            }
            if (!T.Self.IsXpHive(commitParameters.LoadedMergedSoftwareHive))
            {
                return;
            }
            IUsbBusValidator validator =
                T.Self.CreateUsbBusValidator(commitParameters.ManifestCatalog);
            // Bus entries whose driver the validator flags are cleaned first. The driver files are
            // then queued for deletion after reboot.
            T.Self.CleanAllBuses(commitParameters, validator.ValidateService, true, commitParameters.PivotDrafter);
            validator.PurgeFiles(commitParameters.PivotDrafter);
        }
    }

    public class UsbBusValidator : IUsbBusValidator
    {
        private static readonly ILogger logger =
            LogFactory.GetLogger(typeof (UsbBusValidator));

        private HashSet<string> invalidDrivers;
        private string driversDir;
        private string dllCacheDir;

        public UsbBusValidator(IManifestCatalog catalog)
        {
            SetupPaths();
            HashSet<string> expectedDrivers = BuildExpectedDrivers();
            HashSet<string> driversInImage = CollectDrivers(
                catalog.ImageIngredients.NewImage.Manifest, expectedDrivers);
            // Drivers are flagged only when the image holds at least one expected driver but not
            // all of them. An image with none flags nothing.
            invalidDrivers = MissingServices(expectedDrivers, driversInImage);
        }

        public bool ValidateService(string serviceName, string classKeySuffix,
                                    bool isFilter, string deviceClass)
        {
            return invalidDrivers.Contains(DriverPath(serviceName));
        }

        private void SetupPaths()
        {
            IFutureSystem system = T.Self.GetFutureSystem();
            dllCacheDir = PathUtils.FullPath(
                system.SystemDirectory, Constants.DllCacheDirectory);
            driversDir = PathUtils.FullPath(
                system.SystemDirectory, Constants.DriversDirectory);
        }

        public void PurgeFiles(IPivotDrafter pivotDrafter)
        {
            foreach (string driverToPurge in invalidDrivers)
            {
                logger.DebugFormat("PurgeFile {0}", driverToPurge);
                pivotDrafter.DeleteAfterBoot(driverToPurge);
                // The copy in the dll cache is deleted as well, presumably so it cannot restore
                // the removed driver.
                pivotDrafter.DeleteAfterBoot(DllCachePath(driverToPurge));
            }
        }

        private string DllCachePath(string driverPath)
        {
            string driverName = PathUtils.FileName(driverPath);
            return PathUtils.FullPath(dllCacheDir, driverName);
        }

        private HashSet<string> BuildExpectedDrivers()
        {
            HashSet<string> expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string service in Constants.UsbBusFixServices)
            {
                expected.Add(DriverPath(service));
            }
            return expected;
        }

        private HashSet<string> MissingServices(HashSet<string> expected,
            HashSet<string> inImage)
        {
            if (inImage.Count == 0)
            {
                return new HashSet<string>();
            }

            HashSet<string> missing = new HashSet<string>(expected, StringComparer.OrdinalIgnoreCase);
            missing.ExceptWith(inImage);
            return missing;
        }

        private HashSet<string> CollectDrivers(IStreamingManifest newImageManifest, HashSet<string> expectedDrivers)
        {
            HashSet<string> collectedDrivers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ManifestNode node in newImageManifest)
            {
                if (!expectedDrivers.Contains(node.Path))
                {
                    continue;
                }

                collectedDrivers.Add(node.Path);
            }
            
            return collectedDrivers;
        }

        private string DriverPath(string serviceName)
        {
            return PathUtils.FullPath(driversDir, serviceName) + ".sys";
        }
    }
}
