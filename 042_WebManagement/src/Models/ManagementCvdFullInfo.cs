/*
 * Three contracts. Device properties group container, agent, app-layer and user-binding data. Full
 * Cvd properties pair a ManagementCvdInfo with those device properties, and layer properties hold
 * a machine inventory and license keys.
 */
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Web.Management.Models
{
    public interface IDeviceProperties
    {
        ContainerDriverInfo ContainerDriverInf { get; set; }
        ContainerCharacteristics ContainerCharacteristic { get; set; }
        ContainerInfo ContainerInfo { get; set; }
        AgentInformation AgentInformation { get; set; }
        IList<BaseImageInfo> AppLayers { get; set; }
        IList<CvdUserBinding> UserBindings { get; set; }
    }

    public interface ICvdFullProperties
    {
        ManagementCvdInfo CvdInfo { get; set; }
        IDeviceProperties DeviceProp { get; set; }
    }

    public interface ILayerProperties
    {
        MachineInventory LayerInventory { get; set; }
        IList<LicenseKey> LicenseKeys { get; set; }
    }
}
