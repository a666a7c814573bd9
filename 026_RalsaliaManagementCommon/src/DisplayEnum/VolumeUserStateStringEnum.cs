/*
 * Maps the two VolumeUserState members to labels keyed by the enum itself: Accepting shows the
 * VolumeUserState_Ok text and Blocked shows the VolumeUserState_Blocked text.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Common.DisplayEnum
{
    [Serializable]
    public class VolumeUserStateStringEnum : DisplayEnum<VolumeUserState>
    {
        public VolumeUserStateStringEnum()
        {
            Add(VolumeUserState.Accepting, ManagementStrings.VolumeUserState_Ok());
            Add(VolumeUserState.Blocked, ManagementStrings.VolumeUserState_Blocked());
        }
    }
}
