using Ralsalia.Server.Common.QueryProviders;
using Ralsalia.Common;

namespace Ralsalia.Server.Common.Filter
{
    #region RvmInstance query filters

    [QueryFilterType(ElementProperties.RvmInstanceId)]
    public class RvmInstanceIdQueryFilter : NumericQueryFilter
    {
        /// <summary>
        /// The instance id is numeric. The guid below is a separate field matched as text.
        /// </summary>
        public RvmInstanceIdQueryFilter() : base("id", ElementProperties.RvmInstanceId)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RvmInstanceGuid)]
    public class RvmInstanceGuidQueryFilter : StringQueryFilter
    {
        public RvmInstanceGuidQueryFilter() : base("guid", ElementProperties.RvmInstanceGuid)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RvmInstanceMachineName)]
    public class RvmInstanceMachineNameQueryFilter : StringQueryFilter
    {
        /// <summary>
        /// The machine name is matched as text against the instance's own field.
        /// </summary>
        public RvmInstanceMachineNameQueryFilter() : base("machineName", ElementProperties.RvmInstanceMachineName)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RvmInstanceRestrictionName)]
    public class RvmInstanceRestrictionNameQueryFilter : StringQueryFilter
    {
        /// <summary>
        /// The dotted name reaches the name of the instance's related restriction, not a field
        /// stored on the instance row itself.
        /// </summary>
        public RvmInstanceRestrictionNameQueryFilter() : base("restriction.name", ElementProperties.RvmInstanceRestrictionName)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RvmInstanceUserSid)]
    public class RvmInstanceUserSidQueryFilter : StringQueryFilter
    {
        /// <summary>
        /// "user.sid" and "user.name" both go through the instance's related user. The SID is
        /// matched as text, like the name.
        /// </summary>
        public RvmInstanceUserSidQueryFilter() : base("user.sid", ElementProperties.RvmInstanceUserSid)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RvmInstanceUserName)]
    public class RvmInstanceUserNameQueryFilter : StringQueryFilter
    {
        public RvmInstanceUserNameQueryFilter() : base("user.name", ElementProperties.RvmInstanceUserName)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.RvmInstanceMode)]
    public class RvmInstanceModeQueryFilter : NumericQueryFilter
    {
        /// <summary>
        /// The mode is filtered as a number, not as an enum.
        /// </summary>
        public RvmInstanceModeQueryFilter() : base("mode", ElementProperties.RvmInstanceMode)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RvmInstanceProgress)]
    public class RvmInstanceProgressQueryFilter : NumericQueryFilter
    {
        /// <summary>
        /// Progress is filtered as a number.
        /// </summary>
        public RvmInstanceProgressQueryFilter() : base("progress", ElementProperties.RvmInstanceProgress)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.RvmInstanceLastSync)]
    public class RvmInstanceLastSyncQueryFilter : DateTimeQueryFilter
    {
        /// <summary>
        /// The last sync time is compared as a date.
        /// </summary>
        public RvmInstanceLastSyncQueryFilter() : base("lastSync", ElementProperties.RvmInstanceLastSync)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RvmInstanceEntitlementId)]
    public class RvmInstanceEntitlementIdQueryFilter : StringQueryFilter
    {
        /// <summary>
        /// The entitlement id is matched as text, unlike the numeric "id" and "restriction.id".
        /// </summary>
        public RvmInstanceEntitlementIdQueryFilter() : base("entitlementId", ElementProperties.RvmInstanceEntitlementId)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.RvmInstanceRestrictionId)]
    public class RvmInstanceRestrictionIdQueryFilter : NumericQueryFilter
    {
        /// <summary>
        /// "restriction.id" is numeric, while "restriction.name" above is text. Both go through the
        /// same related restriction.
        /// </summary>
        public RvmInstanceRestrictionIdQueryFilter() : base("restriction.id", ElementProperties.RvmInstanceRestrictionId)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RvmInstanceRevoked)]
    public class RvmInstanceRevokedQueryFilter : BoolQueryFilter
    {
        /// <summary>
        /// Revoked is a flag. The revoking user and the revoking time are separate fields beside
        /// it.
        /// </summary>
        public RvmInstanceRevokedQueryFilter() : base("revoked", ElementProperties.RvmInstanceRevoked)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RvmInstanceRevokingUser)]
    public class RvmInstanceRevokingUserQueryFilter : StringQueryFilter
    {
        /// <summary>
        /// The revoking user is matched as text, not through the related user path.
        /// </summary>
        public RvmInstanceRevokingUserQueryFilter() : base("revokingUser", ElementProperties.RvmInstanceRevokingUser)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RvmInstanceRevokingTime)]
    public class RvmInstanceRevokingTimeQueryFilter : DateTimeQueryFilter
    {
        /// <summary>
        /// The revoking time is compared as a date.
        /// </summary>
        public RvmInstanceRevokingTimeQueryFilter() : base("revokingTime", ElementProperties.RvmInstanceRevokingTime)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RvmInstanceObsolete)]
    public class RvmInstanceObsoleteQueryFilter : BoolQueryFilter
    {
        /// <summary>
        /// Obsolete is a flag kept separately from revoked, so filtering on one says nothing about
        /// the other.
        /// </summary>
        public RvmInstanceObsoleteQueryFilter() : base("obsolete", ElementProperties.RvmInstanceObsolete)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.RvmInstanceRestrictionExpirationDate)]
    public class RvmInstanceRestrictionExpirationDateQueryFilter : DateTimeQueryFilter
    {
        /// <summary>
        /// The expiration and activation dates are compared as dates.
        /// </summary>
        public RvmInstanceRestrictionExpirationDateQueryFilter() : base("expirationDate", ElementProperties.RvmInstanceRestrictionExpirationDate)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.RvmInstanceRestrictionActivationDate)]
    public class RvmInstanceRestrictionActivationDateQueryFilter : DateTimeQueryFilter
    {
        public RvmInstanceRestrictionActivationDateQueryFilter() : base("activationDate", ElementProperties.RvmInstanceRestrictionActivationDate)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RvmInstanceRestrictionUsbPorts)]
    public class RvmInstanceRestrictionUsbPortsQueryFilter : NumericQueryFilter
    {
        /// <summary>
        /// The USB port count is filtered as a number.
        /// </summary>
        public RvmInstanceRestrictionUsbPortsQueryFilter() : base("usbPorts", ElementProperties.RvmInstanceRestrictionUsbPorts)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.RvmInstanceRestrictionAllowSharedFoldersSetting)]
    public class RvmInstanceRestrictionAllowSharedFoldersSettingQueryFilter : BoolQueryFilter
    {
        /// <summary>
        /// The allow settings from here down are flags, each filtered by its own field through
        /// BoolQueryFilter.
        /// </summary>
        public RvmInstanceRestrictionAllowSharedFoldersSettingQueryFilter() : base("allowSharedFoldersSetting", ElementProperties.RvmInstanceRestrictionAllowSharedFoldersSetting)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.RvmInstanceRestrictionAllowChangeMemoryAndCpuSettings)]
    public class RvmInstanceRestrictionAllowChangeMemoryAndCpuSettingsQueryFilter : BoolQueryFilter
    {
        public RvmInstanceRestrictionAllowChangeMemoryAndCpuSettingsQueryFilter() : base("allowChangeMemoryAndCpuSettings", ElementProperties.RvmInstanceRestrictionAllowChangeMemoryAndCpuSettings)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RvmInstanceRestrictionAllowFileCopy)]
    public class RvmInstanceRestrictionAllowFileCopyQueryFilter : BoolQueryFilter
    {
        public RvmInstanceRestrictionAllowFileCopyQueryFilter() : base("allowFileCopyOperations", ElementProperties.RvmInstanceRestrictionAllowFileCopy)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RvmInstanceRestrictionAllowOptimizeCpuAndMemory)]
    public class RvmInstanceRestrictionAllowOptimizeCpuAndMemoryQueryFilter : BoolQueryFilter
    {
        public RvmInstanceRestrictionAllowOptimizeCpuAndMemoryQueryFilter() : base("allowOptimizeCpuAndMemory", ElementProperties.RvmInstanceRestrictionAllowOptimizeCpuAndMemory)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RvmInstanceRestrictionAllowFileDragDrop)]
    public class RvmInstanceRestrictionAllowFileDragDropQueryFilter : BoolQueryFilter
    {
        public RvmInstanceRestrictionAllowFileDragDropQueryFilter() : base("allowFileDragDropOperations", ElementProperties.RvmInstanceRestrictionAllowFileDragDrop)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RvmInstanceRestrictionAllowMultipleInstances)]
    public class RvmInstanceRestrictionAllowMultipleInstancesQueryFilter : BoolQueryFilter
    {
        public RvmInstanceRestrictionAllowMultipleInstancesQueryFilter() : base("allowMultipleInstances", ElementProperties.RvmInstanceRestrictionAllowMultipleInstances)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RvmInstanceRestrictionRequirePasswordChange)]
    public class RvmInstanceRestrictionRequirePasswordChangeQueryFilter : BoolQueryFilter
    {
        /// <summary>
        /// Require password change is a flag.
        /// </summary>
        public RvmInstanceRestrictionRequirePasswordChangeQueryFilter() : base("requirePasswordChange", ElementProperties.RvmInstanceRestrictionRequirePasswordChange)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RvmInstanceRestrictionServerPolling)]
    public class RvmInstanceRestrictionServerPollingQueryFilter : NumericQueryFilter
    {
        /// <summary>
        /// Server polling is a bare number whose unit is stored in the next field. Filtering on
        /// polling 5 alone matches 5 in any unit.
        /// </summary>
        public RvmInstanceRestrictionServerPollingQueryFilter() : base("serverPolling", ElementProperties.RvmInstanceRestrictionServerPolling)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RvmInstanceRestrictionServerPollingUnits)]
    public class RvmInstanceRestrictionServerPollingUnitsQueryFilter : EnumQueryFilter
    {
        /// <summary>
        /// The polling units field is an enum, filtered apart from the polling number.
        /// </summary>
        public RvmInstanceRestrictionServerPollingUnitsQueryFilter() : base("serverPollingUnits", ElementProperties.RvmInstanceRestrictionServerPollingUnits)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RvmInstanceRestrictionServerUrl)]
    public class RvmInstanceRestrictionServerUrlQueryFilter : StringQueryFilter
    {
        /// <summary>
        /// The server URL is matched as text.
        /// </summary>
        public RvmInstanceRestrictionServerUrlQueryFilter() : base("serverUrl", ElementProperties.RvmInstanceRestrictionServerUrl)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RvmInstanceRestrictionCacheLifetime)]
    public class RvmInstanceRestrictionCacheLifetimeQueryFilter : NumericQueryFilter
    {
        /// <summary>
        /// The cache lifetime is filtered as a number.
        /// </summary>
        public RvmInstanceRestrictionCacheLifetimeQueryFilter() : base("cacheLifetime", ElementProperties.RvmInstanceRestrictionCacheLifetime)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.RvmInstanceRestrictionPasswordSalt)]
    public class RvmInstanceRestrictionPasswordSaltQueryFilter : StringQueryFilter
    {
        /// <summary>
        /// The password salt is matched as text.
        /// </summary>
        public RvmInstanceRestrictionPasswordSaltQueryFilter() : base("passwordSalt", ElementProperties.RvmInstanceRestrictionPasswordSalt)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.RvmInstanceRestrictionShowWarningMsg)]
    public class RvmInstanceRestrictionShowWarningMsgQueryFilter : BoolQueryFilter
    {
        public RvmInstanceRestrictionShowWarningMsgQueryFilter() : base("showWarningMsg", ElementProperties.RvmInstanceRestrictionShowWarningMsg)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.RvmInstanceRestrictionVersion)]
    public class RvmInstanceRestrictionVersionQueryFilter : StringQueryFilter
    {
        /// <summary>
        /// The version is matched as text, so its values compare as strings.
        /// </summary>
        public RvmInstanceRestrictionVersionQueryFilter() : base("version", ElementProperties.RvmInstanceRestrictionVersion)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RvmInstanceSourceVmName)]
    public class RvmInstanceSourceVmNameQueryFilter: StringQueryFilter
    {
        /// <summary>
        /// The dotted name reaches the name of the related source VM.
        /// </summary>
        public RvmInstanceSourceVmNameQueryFilter() : base("sourceVm.name", ElementProperties.RvmInstanceSourceVmName)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.RvmInstanceAllowVirtualSwitch)]
    public class RvmInstanceAllowVirtualSwitchQueryFilter : BoolQueryFilter
    {
        public RvmInstanceAllowVirtualSwitchQueryFilter() : base("allowVirtualSwitch", ElementProperties.RvmInstanceAllowVirtualSwitch)
        {
            PageGetter = new RvmRestrictionPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.RvmInstanceConnectionType)]
    public class RvmInstanceConnectionTypeQueryFilter: NumericQueryFilter
    {
        public RvmInstanceConnectionTypeQueryFilter() : base("connectionType", ElementProperties.RvmInstanceConnectionType)
        {
            PageGetter = new RvmRestrictionPageGetter(this);
        }
    }

    #endregion
}
