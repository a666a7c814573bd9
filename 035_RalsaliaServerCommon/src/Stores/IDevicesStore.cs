using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Stores
{
    /// <summary>
    /// Operations on devices as a whole.
    /// </summary>
    public interface IDevicesStore
    {
        /// <summary>
        /// Lets a device go on with the restore it waits for; with systemOnly only the system
        /// part of its CVD is restored.
        /// </summary>
        void ConfirmRestore(Container container, bool systemOnly);
    }
}
