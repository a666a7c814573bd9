/*
 * Plain data holder pairing a ContainerCharacteristics value with a ContainerInfo value.
 */
using Ralsalia.Common.SerializedObjects;

namespace Management.Wpf
{
    public class DevicePropsObject
    {
        public ContainerCharacteristics ContainerCharacteristics { get; set; }
        public ContainerInfo ContainerInfo { get; set; }
    }
}
