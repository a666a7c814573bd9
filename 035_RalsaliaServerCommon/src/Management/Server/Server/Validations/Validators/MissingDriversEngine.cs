using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators
{
    /// <summary>
    /// Finds the devices of a machine that neither the desired layers' driver bundles nor the
    /// driver store's profiles have a driver for.
    /// </summary>
    public class MissingDriversEngine
    {
        private static readonly char[] Separators = { ',', ';' };

        /// <summary>
        /// The plug and play ids the desired base and app layers' drivers support, in any case.
        /// </summary>
        public HashSet<string> GetDesiredLayerDriverBundleMap(ValidationDataInfo validationData)
        {
            var bundles = new[] { validationData.DesiredBaseLayerDriverBundle }.Concat(validationData.DesiredAppLayersDriverBundles);
            var ids = bundles.Where(x => x != null && x.InfInfo != null)
                             .SelectMany(x => x.InfInfo)
                             .Where(x => x.PnpIds != null)
                             .SelectMany(x => x.PnpIds);
            return new HashSet<string>(ids, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// One warning listing the devices with no driver for the desired OS; none when every device
        /// is covered. A device is covered when one of its hardware or compatible ids is supported.
        /// </summary>
        public IList<ValidationProblem> Match(ValidationDataInfo validationData, HashSet<string> map, OSVersion desiredOsVersion)
        {
            var supported = new HashSet<string>(map, StringComparer.OrdinalIgnoreCase);
            supported.UnionWith(StoreDriverIds(validationData, desiredOsVersion));

            var devices = validationData.DeviceMachineInventory == null || validationData.DeviceMachineInventory.HWDevices == null
                              ? new HWDevice[0]
                              : validationData.DeviceMachineInventory.HWDevices;
            var missing = devices.Where(x => !Ids(x).Any(supported.Contains)).ToList();
            if (missing.Count == 0)
            {
                return new List<ValidationProblem>();
            }

            return new List<ValidationProblem>
                   {
                       new ValidationProblem
                       {
                           Blocking = false,
                           Code = validationData.Cvd == null ? ValidationProblemCode.WarnOnMissingSupportForTargetDeviceProvisioning : ValidationProblemCode.WarnOnMissingSupportForTargetDeviceMigration,
                           Title = ManagementStrings.MissingDeviceDriverDescription(missing.Count),
                           Error = string.Join(Environment.NewLine, missing.Select(x => ManagementStrings.MissingDeviceDriverDetails(x.ClassDescription, x.Name, x.Description, x.PNPDeviceID)).ToArray())
                       }
                   };
        }

        private static IEnumerable<string> Ids(HWDevice device)
        {
            return (device.HardwareID ?? new string[0]).Concat(device.CompatibleID ?? new string[0]);
        }

        /// <summary>
        /// The ids of the enabled drivers in the device's profiles that are built for the OS's
        /// bitness; a driver naming no platform counts for both.
        /// </summary>
        private static IEnumerable<string> StoreDriverIds(ValidationDataInfo validationData, OSVersion desiredOsVersion)
        {
            if (validationData.Profiles == null)
            {
                return new string[0];
            }

            var platform = OsVersionUtils.IsOs64Bit(desiredOsVersion) ? "amd64" : "x86";
            return validationData.Profiles
                                 .SelectMany(x => x.Folders)
                                 .SelectMany(x => x.Drivers)
                                 .Where(x => x.Enabled && x.PnpIds != null && (string.IsNullOrEmpty(x.Platforms) || x.Platforms.IndexOf(platform, StringComparison.OrdinalIgnoreCase) >= 0))
                                 .SelectMany(x => x.PnpIds.Split(Separators, StringSplitOptions.RemoveEmptyEntries))
                                 .Select(x => x.Trim());
        }
    }
}
