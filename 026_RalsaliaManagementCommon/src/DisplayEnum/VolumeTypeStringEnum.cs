/*
 * Maps the two VolumeType members, Regular and Service, to their ManagementStrings labels; Service
 * shows the service-volume text.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Common.DisplayEnum
{
    [Serializable]
    public class VolumeTypeStringEnum : DisplayEnum<Ralsalia.Common.SerializedObjects.VolumeType>
    {
        public VolumeTypeStringEnum()
        {
            Add(VolumeType.Regular, ManagementStrings.VolumeType_Regular());
            Add(VolumeType.Service, ManagementStrings.VolumeType_ServiceVolume());
        }
    }
}
