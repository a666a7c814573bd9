using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Web.Management.Models
{
    /// <summary>
    /// What the device and CVD pages show of one device: drivers, characteristics, device and
    /// agent info, app layers and user bindings.
    /// </summary>
    public class DeviceProperties : IDeviceProperties
    {
        public ContainerDriverInfo ContainerDriverInf { get; set; }
        public ContainerCharacteristics ContainerCharacteristic { get; set; }
        public ContainerInfo ContainerInfo { get; set; }
        public AgentInformation AgentInformation { get; set; }
        public IList<BaseImageInfo> AppLayers { get; set; }
        public IList<CvdUserBinding> UserBindings { get; set; }
    }
}
