using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Database
{
    /// <summary>
    /// Facts about a device as the database records them.
    /// </summary>
    public static class DeviceUtils
    {
        /// <summary>
        /// A device is connected to a server when the database records the server it is on and
        /// its state is connected.
        /// </summary>
        public static bool IsConnectedToServer(Container container)
        {
            return container != null && container.ServerID.HasValue && container.Attributes == ContainerState.Connected;
        }
    }
}
