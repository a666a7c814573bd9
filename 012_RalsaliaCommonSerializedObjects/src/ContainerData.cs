using System;
using System.Linq;

namespace Ralsalia.Common.SerializedObjects
{
    /// <summary>
    /// Only ManuallySuspended and AutoSuspended are suspended states; AutoSuspending is still
    /// running.
    /// </summary>
    public enum ContainerMode
    {
        /// <summary>
        /// Container is used
        /// </summary>
        Resumed = 0,
        /// <summary>
        /// Will be suspended next idle time
        /// </summary>
        AutoSuspending = 1,
        /// <summary>
        /// Suspended by PS command
        /// </summary>
        ManuallySuspended = 2,
        /// <summary>
        /// Suspended by task dispatcher
        /// </summary>
        AutoSuspended = 3
    }

    /// <summary>
    /// Connected is zero, so an unset state reads as Connected.
    /// </summary>
    public enum ContainerState
    {
        /// <summary>
        /// Container is connected to volume
        /// </summary>
        Connected = 0,
        /// <summary>
        /// Container is disconnected from volume
        /// </summary>
        Disconnected = 1
    }

    /// <summary>
    /// Plain numbers, not flags: ConnectedSuspended (3) is not Connected | Suspended, which would
    /// be 2, so compare whole values.
    /// </summary>
    [Serializable]
    public enum ContainerCompositeState
    {
        Connected = 0,
        Disconnected = 1,
        Suspended = 2,
        ConnectedSuspended = 3,
        DisconnectedSuspended = 4,
    }
}
