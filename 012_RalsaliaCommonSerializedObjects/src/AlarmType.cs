/*
 * Gives each alarm kind an explicit code from 1001 to 1007, so stored or transmitted numbers keep
 * their meaning even if members are reordered.
 */
using System.Xml.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
    public enum AlarmType
    {
        ClientNotEnoughDiskSpaceAlarm = 1001,
        VssAlarm = 1002,
        DownloadFailureAlarm = 1003,
        UploadFailureAlarm = 1004,
        DownloadLayerFailureAlarm = 1005,
        NotEnoughDiskSpaceOnVolumeAlarm = 1006,
        BrCacheMalfunctionAlarm = 1007
    }
}
