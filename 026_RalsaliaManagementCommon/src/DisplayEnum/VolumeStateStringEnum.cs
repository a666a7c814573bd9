/*
 * Maps the five VolumeState members to their ManagementStrings labels, keyed by the enum itself.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Common.DisplayEnum
{
    [Serializable]
    public class VolumeStateStringEnum : DisplayEnum<VolumeState>
    {
        public VolumeStateStringEnum()
        {
            Add (VolumeState.Mounted, ManagementStrings.VolumeState_Mounted());
            Add (VolumeState.Unmounted, ManagementStrings.VolumeState_Unmounted());
            Add (VolumeState.Malfunctioned, ManagementStrings.VolumeState_Malfunctioned());
            Add (VolumeState.Removing, ManagementStrings.VolumeState_Removing());
            // No member-count check follows, so construction succeeds even if VolumeState gains a
            // member with no entry here.
            Add (VolumeState.ForceRemoving, ManagementStrings.VolumeState_ForceRemoving());
        }
    }
}
