using System;
using Ralsalia.Common;
using Ralsalia.Common.DisplayEnum;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Common.DisplayEnum
{
    #region Alarms Strings

    [Serializable]
    public class AlarmTypeStringEnum : DisplayEnum<int>
    {
        /// <summary>
        /// Each key is the int value of the enum member. A second Add of an existing key goes
        /// through DisplayEnum&lt;int&gt;'s own duplicate handling.
        /// </summary>
        public AlarmTypeStringEnum()
        {
            // Alarm type strings.
            Add((int)AlarmType.ClientNotEnoughDiskSpace, ManagementStrings.ClientNotEnoughDiskSpaceAlarm());
            Add((int)AlarmType.Vss, ManagementStrings.VssAlarm());
            Add((int)AlarmType.NotEnoughDiskSpaceOnVolume, ManagementStrings.NotEnoughDiskSpaceOnVolumeAlarm());
            Add((int)AlarmType.DownloadFailure, ManagementStrings.DownloadFailureAlarm());
            Add((int)AlarmType.UploadFailure, ManagementStrings.UploadFailureAlarm());
            Add((int)AlarmType.BrCacheMalfunction, ManagementStrings.BrCacheMalfunctionAlarm());
        }
    }

    [Serializable]
    public class CollectionTypeStringEnum : DisplayEnum<int>
    {
        public CollectionTypeStringEnum()
        {
            // Collection type strings.
            Add((int)CollectionType.Static, ManagementStrings.Static());
            Add((int)CollectionType.Dynamic, ManagementStrings.Dynamic());
        }
    }

    [Serializable]
    public class ServerStatusStringEnum : DisplayEnum<int>
    {
        public ServerStatusStringEnum()
        {
            // ServerStatus strings
            Add((int)ServerStatus.Up, ManagementStrings.Up());
            Add((int)ServerStatus.Down, ManagementStrings.Down());
            Add((int)ServerStatus.VersionMismatch, ManagementStrings.VersionMismatch());
        }
    }

    [Serializable]
    public class GatewayLDAPStatusStringEnum : DisplayEnum<int>
    {
        /// <summary>
        /// Off and On map to shared Off/On strings, not LDAP-specific texts.
        /// </summary>
        public GatewayLDAPStatusStringEnum()
        {
            Add((int)GatewayLDAPStatuses.Off, ManagementStrings.Off());
            Add((int)GatewayLDAPStatuses.On, ManagementStrings.On());
        }
    }

    #endregion
}
