using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Database
{
    /// <summary>
    /// The measured network rate of a device, to store on the device.
    /// </summary>
    public class ContainerNetRates
    {
        public ContainerId ContainerId { get; set; }

        public long NetRate { get; set; }
    }
}
