/*
 * Builds display tables that map the integer value of each enum member to a display string taken
 * from ManagementStrings. There is one table class each for alarm types, collection types, server
 * node status and gateway LDAP status. Each class fills itself in its constructor through the
 * inherited Add, so a new instance is ready to use with no further calls.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Common.DisplayEnum
{
    #region Alarms Strings

    [Serializable]
    public class AlarmTypeStringEnum : DisplayEnum<int>
    {
        /// <summary>
        /// Keys are enum members cast to int to match the DisplayEnum&lt;int&gt; key type, so a new
        /// AlarmType member gets no entry in this table until an Add line is written for it here.
        /// </summary>
        public AlarmTypeStringEnum()
        {
            // Alarm type strings.
            Add((int)AlarmType.ClientNotEnoughDiskSpaceAlarm, ManagementStrings.ClientNotEnoughDiskSpaceAlarm());
            Add((int)AlarmType.VssAlarm, ManagementStrings.VssAlarm());
            Add((int)AlarmType.NotEnoughDiskSpaceOnVolumeAlarm, ManagementStrings.NotEnoughDiskSpaceOnVolumeAlarm());
            Add((int)AlarmType.DownloadFailureAlarm, ManagementStrings.DownloadFailureAlarm());
            Add((int)AlarmType.UploadFailureAlarm, ManagementStrings.UploadFailureAlarm());
            Add((int)AlarmType.BrCacheMalfunctionAlarm, ManagementStrings.BrCacheMalfunctionAlarm());
        }
    }

    [Serializable]
    public class CollectionTypeStringEnum : DisplayEnum<int>
    {
        /// <summary>
        /// Two entries, for the Static and Dynamic collection types, each keyed by the member's int
        /// value.
        /// </summary>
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
        /// <summary>
        /// Three ServerNodeStatus members get entries; any other status value has no entry in this
        /// table.
        /// </summary>
        public ServerStatusStringEnum()
        {
            // ServerStatus strings
            Add((int)ServerNodeStatus.Up, ManagementStrings.Up());
            Add((int)ServerNodeStatus.Down, ManagementStrings.Down());
            Add((int)ServerNodeStatus.VersionMismatch, ManagementStrings.VersionMismatch());
        }
    }

    [Serializable]
    public class GatewayLDAPStatusStringEnum : DisplayEnum<int>
    {
        /// <summary>
        /// Pairs the Off and On gateway LDAP states with their display strings, using the same
        /// int-keyed pattern.
        /// </summary>
        public GatewayLDAPStatusStringEnum()
        {
            Add((int)GatewayLDAPStatus.Off, ManagementStrings.Off());
            Add((int)GatewayLDAPStatus.On, ManagementStrings.On());
        }
    }

    #endregion
}
