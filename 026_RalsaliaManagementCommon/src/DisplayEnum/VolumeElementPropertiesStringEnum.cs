/*
 * Builds display labels for volume element properties, each ElementProperties value cast to int
 * and paired with the text ManagementStrings returns when the constructor runs.
 */
using Ralsalia.Common;

namespace Ralsalia.Management.Common.DisplayEnum
{
    public class VolumeElementPropertiesStringEnum : ElementPropertiesStringEnum
    {
        public VolumeElementPropertiesStringEnum()
        {
            Add((int) ElementProperties.VOLUME_ID, ManagementStrings.Id());
            Add((int) ElementProperties.VOLUME_NAME, ManagementStrings.Name());
            Add((int) ElementProperties.VOLUME_DESCRIPTION, ManagementStrings.Description());
            Add((int) ElementProperties.VOLUME_PATH, ManagementStrings.Path());
            // Capacity and free space are separate entries, as are the volume state and the user
            // state.
            Add((int) ElementProperties.VOLUME_CAPACITY, ManagementStrings.Capacity());
            Add((int) ElementProperties.VOLUME_FREE_SPACE, ManagementStrings.FreeSpace());
            // VOLUME_CVDS holds a count and shares the NumberOfCvds text with the collection
            // table.
            Add((int) ElementProperties.VOLUME_CVDS, ManagementStrings.NumberOfCvds());
            Add((int) ElementProperties.VOLUME_STATE, ManagementStrings.VolumeState());
            Add((int) ElementProperties.VOLUME_USER_STATE, ManagementStrings.VolumeUserState_Blocked());
            Add((int) ElementProperties.VOLUME_VOLUME_TYPE, ManagementStrings.VolumeType());
        }
    }
}
