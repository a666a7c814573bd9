using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Drivers
{
    /// <summary>
    /// Driver profiles select devices by OS, but a device about to get another OS (a base image or
    /// a desktop of another OS) needs the drivers of that OS. These maps let a profile's OS filter
    /// reach such a device: they take the OS the drivers are for to the OS the device reports, and
    /// are empty where the two agree.
    /// </summary>
    public class OsManipulationMapUtil : IOsManipulationMapUtil
    {
        /// <summary>
        /// Maps the outcome OS to the current (source) OS.
        /// </summary>
        public IDictionary<OSVersion, OSVersion> GetOsManipulationMap(OSVersion currentOsVersion, OSVersion outcomeOsVersion)
        {
            var map = new Dictionary<OSVersion, OSVersion>();
            if (currentOsVersion != outcomeOsVersion)
            {
                map[outcomeOsVersion] = currentOsVersion;
            }
            return map;
        }

        /// <summary>
        /// Maps the driver OS (the base image's where one is given, else the desktop's, else the
        /// device's own) to the OS of the device, or of the desktop's device where no device is
        /// given.
        /// </summary>
        public IDictionary<OSVersion, OSVersion> GetUniversalOsManipulationMap(Container device, Pvd cvd, BaseImage baseImage)
        {
            device = device ?? (cvd == null ? null : cvd.Container);
            var actualOs = (OSVersion)(device != null ? device.OSVersion : cvd.OSVersion);
            var driverOs = baseImage != null ? (OSVersion)baseImage.OsVersion : cvd != null ? (OSVersion)cvd.OSVersion : actualOs;
            return GetOsManipulationMap(actualOs, driverOs);
        }

        /// <summary>
        /// The universal map turned round: the device's OS to the driver OS.
        /// </summary>
        public IDictionary<OSVersion, OSVersion> GetReverseOsManipulationMap(Container device, Pvd cvd, BaseImage baseImage)
        {
            return GetUniversalOsManipulationMap(device, cvd, baseImage).ToDictionary(p => p.Value, p => p.Key);
        }

        /// <summary>
        /// Maps the pending base layer's OS to the OS of the source container, the first in the
        /// list.
        /// </summary>
        public IDictionary<OSVersion, OSVersion> GetOsManipulationPendingBiMap(IEnumerable<Container> containers, BaseImage baseLayer)
        {
            return GetOsManipulationMap((OSVersion)containers.First().OSVersion, (OSVersion)baseLayer.OsVersion);
        }

        /// <summary>
        /// Maps the OS of the desktop's pending base image to the desktop's OS.
        /// </summary>
        public IDictionary<OSVersion, OSVersion> GetOsManipulationPendingBiMap(Pvd cvd)
        {
            return GetUniversalOsManipulationMap(null, cvd, cvd.PendingBaseImage);
        }
    }
}
