using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;

namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// Deletes every ACPI enumeration entry from the merged system hive when the image moves to
    /// different hardware.
    /// </summary>
    public class AcpiDeviceCleaner
    {
        private string loadedMergedSystemHive;
        private string loadedMergedSoftwareHive;

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(AcpiDeviceCleaner));

        private AcpiDeviceCleaner(string loadedMergedSystemHive, string loadedMergedSoftwareHive)
        {
            this.loadedMergedSystemHive = loadedMergedSystemHive;
            this.loadedMergedSoftwareHive = loadedMergedSoftwareHive;
        }

        public static void Clean(CommitOperation operation, string loadedMergedSystemHive, string loadedMergedSoftwareHive)
        {
            // Removing a layer set leaves the device tree untouched.
            if (operation == CommitOperation.LiveAppDelivery)
                return;

            new AcpiDeviceCleaner(loadedMergedSystemHive, loadedMergedSoftwareHive).Go();
        }

        // This function purges the PNP device tree of stale ACPI enumeration entries.
        private void Go()
        {
            // The check uses the merged software hive's machine identifier.
            if (T.Self.SameMachineIdentifier(loadedMergedSoftwareHive))
            {
                // When on the same hardware, the ACPI enumeration isn't changing,
                // so no point in trying to modify it.
                return;
            }

            string enumAcpiKeyPath = PathUtils.FullPath(
                loadedMergedSystemHive, 
                @"Enum\ACPI");

            using (INativeKey acpiSubTree = T.Self.OpenNativeKey(
                Win32Defs.HKEY_LOCAL_MACHINE,
                enumAcpiKeyPath,
                Win32Defs.RegSAM.Read))
            {
                // A missing Enum\ACPI key leaves acpiSubTree null, so there is nothing to delete.
                if (acpiSubTree == null)
                    return;
                foreach (string aDevice in acpiSubTree.GetSubKeyNames())
                {
                    // Every device under Enum\ACPI is deleted, not only stale ones, so enumeration
                    // rebuilds them on the new hardware.
                    HandleDevice(aDevice);
                }
            }
        }

        private void HandleDevice(string device)
        {
            string devicePath = PathUtils.FullPath(loadedMergedSystemHive, @"Enum\ACPI", device);
            logger.InfoFormat("Removing legacy PNP device: {0}", devicePath);

            T.Self.NukeRegistryKey(devicePath);
        }
    }
}
