/*
 * Schedules and then performs removal of Plug and Play devices left in an error state after an
 * image download or migration. At pre-commit, for Windows 7 or later, it writes a
 * BadDeviceReinstallNeeded flag into the volatile configuration of the software hive about to be
 * committed. At the next startup the flag is read from the running configuration. Erroring devices
 * whose error code is not on the configured list are then removed, devices are re-enumerated if
 * any removal was attempted, and the flag is cleared.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Shims
{
    public class BadDevicePnpReinstallShim : IOnPreCommit, IOnStartup
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(BadDevicePnpReinstallShim));

        /// <summary>
        /// Read once when the shim is constructed; it supplies the pnpValidErrorStates list.
        /// </summary>
        private readonly IConfiguration configuration = T.Self.GetConfiguration();

        public void OnPreCommit(CommitParameters parameters)
        {
            if (!IsRelevantOperation(parameters.Operation))
            {
                logger.TraceFormat("Irrelevant operation, doing nothing.");
                return;
            }

            if (!IsRelevantOs(parameters.LoadedMergedSoftwareHive))
            {
                logger.TraceFormat("Irrelevant operating system, doing nothing");
                return;
            }

            logger.TraceFormat("Scheduling bad device reinstall for startup.");
            // The flag is written into the merged software hive, so it is seen only when OnStartup
            // runs on the committed system.
            T.Self.SetVolatileConfigurationBoolValue("BadDeviceReinstallNeeded", true,
                parameters.LoadedMergedSoftwareHive);
        }

        public void OnStartup(IStartupReport startupReport)
        {
            if (!IsReinstallFlagOn())
            {
                logger.TraceFormat("Reinstall flag is off, doing nothing.");
                return;
            }

            // The flag is cleared only after removal returns. If RemoveBadDevices throws, the flag
            // stays set and the work is tried again at the next startup.
            RemoveBadDevices();
            ClearReinstallFlag();
        }

        private Boolean IsRelevantOs(String futureSoftwareHive)
        {
            OSVersion osVersion = T.Self.GetOsFamilyVersion(futureSoftwareHive);
            return OsVersionUtils.IsWin7OrHigherAnyBitness(osVersion);
        }

        private void ClearReinstallFlag()
        {
            logger.TraceFormat("Clearing reinstall flag");
            T.Self.GetVolatileConfiguration()
                .SetBoolValue("BadDeviceReinstallNeeded", false);
        }

        private Boolean IsReinstallFlagOn()
        {
            return T.Self.GetVolatileConfiguration()
                .GetBoolValue("BadDeviceReinstallNeeded", false);
        }

        public void RemoveBadDevices()
        {
            HWDevice[] devices = T.Self.GetHWDevices();
            // Set once any removal is attempted, even if SafeRemoveDevice swallowed a failure, so
            // re-enumeration follows every attempt.
            bool hasDeviceRemoved = false;
            foreach (HWDevice device in devices)
            {
                if (DeviceInErrorState(device))
                {
                    if (!IsCriticalErrorState(device))
                    {
                        logger.DebugFormat(
                            "Not removing PnP device with non-critical error state: Name={0} PNPID={1} Status={2} ConfigManagerErrorCode={3}",
                            device.Name, device.PNPDeviceID, device.Status, device.ConfigManagerErrorCode);
                    }
                    else
                    {
                        SafeRemoveDevice(device);
                        hasDeviceRemoved = true;
                    }
                }
            }

            if (hasDeviceRemoved)
            {
                SafeReenumeratePnpDevices();
            }
        }

        private void SafeReenumeratePnpDevices()
        {
            try
            {
                // Any failure, including reading the timeout setting, is logged and ignored so
                // startup continues.
                int timeout = PnpQuietMaxTimeoutMs();

                logger.DebugFormat("Reenumerating PnP Devices - up to a timeout of {0}ms", timeout);
                T.Self.ReenumeratePnpDevices(timeout);
                logger.DebugFormat("Done reenumerating PnP Devices");
            }
            catch (Exception ex)
            {
                logger.WarnFormat("Failed to reenumerate devices: {0}", ex.Message);
            }
        }

        private int PnpQuietMaxTimeoutMs()
        {
            // The setting is in seconds; for example, 30 becomes a 30000 ms limit.
            return 1000*T.Self.GetConfiguration()
                .GetConfigInt("pnpReenumerateMaxTimeoutSeconds");
        }

        private void SafeRemoveDevice(HWDevice device)
        {
            try
            {
                logger.DebugFormat("Removing PnP device: Name={0} PNPID={1} Status={2} ConfigManagerErrorCode={3}",
                    device.Name, device.PNPDeviceID, device.Status, device.ConfigManagerErrorCode);

                // RemovePnpDevice gets only the first two backslash-separated parts of the device
                // id. An id with fewer parts throws inside this try and is logged as a failed
                // removal.
                string shortPnpId = GetShortPnpId(device.PNPDeviceID);
                T.Self.RemovePnpDevice(shortPnpId);
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to remove device: {0}", e.Message);
            }
        }

        private string GetShortPnpId(string pnpDeviceId)
        {
            string[] parts = pnpDeviceId.Split('\\');
            return PathUtils.FullPath(parts[0], parts[1]);
        }

        private bool DeviceInErrorState(HWDevice device)
        {
            // Devices with no status never count as erroring. Otherwise, any status containing
            // "Error" in any case counts.
            if (device.Status == null)
            {
                return false;
            }

            return device.Status.IndexOf("Error", StringComparison.OrdinalIgnoreCase) != -1;
        }

        private bool IsCriticalErrorState(HWDevice device)
        {
            // Each configured entry is a decimal error code, and a device whose
            // ConfigManagerErrorCode matches any of them is left in place. An empty list makes
            // every erroring device critical.
            String[] validErrorStates = configuration.GetConfigMultiString("pnpValidErrorStates");
            foreach (String validError in validErrorStates)
            {
                if (SafeCheckIfValidError(device, validError))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool SafeCheckIfValidError(HWDevice device, String validError)
        {
            try
            {
                // An entry that does not parse as an unsigned 32-bit number is logged and counts
                // as no match, so it never protects a device.
                return UInt32.Parse(validError) == device.ConfigManagerErrorCode;
            }
            catch (Exception e)
            {
                logger.WarnFormat("Error checking if device '{0}' is in valid error state. Error: {1}, checked state: {2}, device state: {3}", 
                    device.PNPDeviceID, e.Message, validError, device.ConfigManagerErrorCode);
                return false;
            }
        }

        private Boolean IsRelevantOperation(CommitOperation commitOperation)
        {
            // Only image downloads and migrations schedule the cleanup.
            return commitOperation == CommitOperation.DownloadImage ||
                   commitOperation == CommitOperation.Migration;
        }
    }
}
