using Ralsalia.Common;

namespace Ralsalia.Management.Common.DisplayEnum
{
    /// <summary>
    /// Column labels for volume properties. Each key is the ElementProperties value cast to int,
    /// the key space that CompositeElementPropertiesStringEnum searches.
    /// </summary>
    public class VolumeElementPropertiesStringEnum : ElementPropertiesStringEnum
    {
        public VolumeElementPropertiesStringEnum()
        {
            Add((int) ElementProperties.VolumeId, ManagementStrings.Id());
            Add((int) ElementProperties.VolumeName, ManagementStrings.Name());
            Add((int) ElementProperties.VolumeDescription, ManagementStrings.Description());
            Add((int) ElementProperties.VolumePath, ManagementStrings.Path());
            Add((int) ElementProperties.VolumeCapacity, ManagementStrings.Capacity());
            Add((int) ElementProperties.VolumeFreeSpace, ManagementStrings.FreeSpace());
            Add((int) ElementProperties.VolumeCvdCount, ManagementStrings.NumberOfCvds());
            Add((int) ElementProperties.VolumeState, ManagementStrings.VolumeState());
            // The label text is set per key here, and this key's label is independent of how
            // VolumeUserStateStringEnum labels the state values.
            Add((int) ElementProperties.VolumeUserState, ManagementStrings.VolumeUserState_Blocked());
            Add((int) ElementProperties.VolumeType, ManagementStrings.VolumeType());
        }
    }
}
