using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner;

namespace Ralsalia.Server.Common.Stores
{
    /// <summary>
    /// What tasks do to the devices of a CVD while they work on it: keep them off it and give it
    /// back to them afterwards, disconnect or remove them.
    /// </summary>
    public interface IDeviceOperations
    {
        /// <summary>
        /// Suspends the devices and disconnects those connected; returns their modes from before.
        /// </summary>
        DeviceState[] SuspendDevices(IEnumerable<ContainerId> containerIds);

        /// <summary>
        /// Suspends the devices of the CVD, as SuspendDevices does.
        /// </summary>
        DeviceState[] SuspendCvdDevices(PvdId cvdId);

        /// <summary>
        /// Puts the devices back in the modes they had.
        /// </summary>
        void RestoreDevicesMode(IEnumerable<DeviceState> states);

        bool AreCvdDevicesDisconnected(PvdId cvdId);

        /// <summary>
        /// Disconnects the CVD's connected devices; with markPendingServerAction they are also
        /// kept waiting for the server's action when they come back.
        /// </summary>
        void DisconnectCvdDevices(PvdId cvdId, bool markPendingServerAction);

        /// <summary>
        /// Marks the CVD's devices for removal and tells their servers to remove them.
        /// </summary>
        void RemoveCvdDevices(PvdId cvdId);
    }
}
