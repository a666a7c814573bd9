/*
 * Declares filters for RVM instance properties. Each class is tagged with an ElementProperties
 * key, passes the same key and a name string to a typed base filter, and then attaches a page
 * getter built around itself. The bases are numeric, string, bool, date-time and enum. Some keys
 * containing RESTRICTION pass a dotted name such as "restriction.id", while others pass a bare
 * name such as "usbPorts". Thirty-three classes attach an RvmInstancePageGetter; the last two, for
 * the virtual switch and connection type, attach an RvmRestrictionPageGetter instead.
 */
using Ralsalia.Server.Common.QueryProviders;
using Ralsalia.Common;

namespace Ralsalia.Server.Common.Filter
{
    #region RvmInstance query filters

    /// <summary>
    /// The attribute key must be a compile-time constant, and it is repeated in the base call
    /// below; each class in this file keeps the two identical.
    /// </summary>
    [QueryFilterType(ElementProperties.RVM_INSTANCE_ID)]
    public class RvmInstanceIdQueryFilter : NumericQueryFilter
    {
        public RvmInstanceIdQueryFilter() : base("id", ElementProperties.RVM_INSTANCE_ID)
        {
            // This runs after the base constructor, so the getter gets a filter that already
            // carries "id" and its key; each instance makes its own getter.
            PageGetter = new RvmInstancePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RVM_INSTANCE_GUID)]
    public class RvmInstanceGuidQueryFilter : StringQueryFilter
    {
        /// <summary>
        /// The instance GUID is filtered as a string, and so is the machine name below.
        /// </summary>
        public RvmInstanceGuidQueryFilter() : base("guid", ElementProperties.RVM_INSTANCE_GUID)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RVM_INSTANCE_MACHINE_NAME)]
    public class RvmInstanceMachineNameQueryFilter : StringQueryFilter
    {
        public RvmInstanceMachineNameQueryFilter() : base("machineName", ElementProperties.RVM_INSTANCE_MACHINE_NAME)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RVM_INSTANCE_RESTRICTION_NAME)]
    public class RvmInstanceRestrictionNameQueryFilter : StringQueryFilter
    {
        /// <summary>
        /// The dotted name "restriction.name" is passed to the base as a single string, unchanged.
        /// </summary>
        public RvmInstanceRestrictionNameQueryFilter() : base("restriction.name", ElementProperties.RVM_INSTANCE_RESTRICTION_NAME)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RVM_INSTANCE_USER_SID)]
    public class RvmInstanceUserSidQueryFilter : StringQueryFilter
    {
        /// <summary>
        /// User SID and user name both use dotted names that start with "user.".
        /// </summary>
        public RvmInstanceUserSidQueryFilter() : base("user.sid", ElementProperties.RVM_INSTANCE_USER_SID)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RVM_INSTANCE_USER_NAME)]
    public class RvmInstanceUserNameQueryFilter : StringQueryFilter
    {
        public RvmInstanceUserNameQueryFilter() : base("user.name", ElementProperties.RVM_INSTANCE_USER_NAME)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.RVM_INSTANCE_MODE)]
    public class RvmInstanceModeQueryFilter : NumericQueryFilter
    {
        /// <summary>
        /// Mode and progress below are both numeric filters.
        /// </summary>
        public RvmInstanceModeQueryFilter() : base("mode", ElementProperties.RVM_INSTANCE_MODE)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RVM_INSTANCE_PROGRESS)]
    public class RvmInstanceProgressQueryFilter : NumericQueryFilter
    {
        public RvmInstanceProgressQueryFilter() : base("progress", ElementProperties.RVM_INSTANCE_PROGRESS)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.RVM_INSTANCE_LAST_SYNC)]
    public class RvmInstanceLastSyncQueryFilter : DateTimeQueryFilter
    {
        /// <summary>
        /// Date-time base for the last sync; the revoking time and the two restriction dates below
        /// use the same base.
        /// </summary>
        public RvmInstanceLastSyncQueryFilter() : base("lastSync", ElementProperties.RVM_INSTANCE_LAST_SYNC)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RVM_INSTANCE_ENTITLEMENT_ID)]
    public class RvmInstanceEntitlementIdQueryFilter : StringQueryFilter
    {
        /// <summary>
        /// The entitlement ID is a string filter, unlike the numeric instance and restriction IDs.
        /// </summary>
        public RvmInstanceEntitlementIdQueryFilter() : base("entitlementId", ElementProperties.RVM_INSTANCE_ENTITLEMENT_ID)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.RVM_INSTANCE_RESTRICTION_ID)]
    public class RvmInstanceRestrictionIdQueryFilter : NumericQueryFilter
    {
        /// <summary>
        /// Dotted like "restriction.name" above, but this one uses the numeric base instead of the
        /// string base.
        /// </summary>
        public RvmInstanceRestrictionIdQueryFilter() : base("restriction.id", ElementProperties.RVM_INSTANCE_RESTRICTION_ID)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RVM_INSTANCE_REVOKED)]
    public class RvmInstanceRevokedQueryFilter : BoolQueryFilter
    {
        /// <summary>
        /// Boolean base for the revoked flag; the revoking user and revoking time that follow are
        /// string and date-time filters.
        /// </summary>
        public RvmInstanceRevokedQueryFilter() : base("revoked", ElementProperties.RVM_INSTANCE_REVOKED)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RVM_INSTANCE_REVOKING_USER)]
    public class RvmInstanceRevokingUserQueryFilter : StringQueryFilter
    {
        public RvmInstanceRevokingUserQueryFilter() : base("revokingUser", ElementProperties.RVM_INSTANCE_REVOKING_USER)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RVM_INSTANCE_REVOKING_TIME)]
    public class RvmInstanceRevokingTimeQueryFilter : DateTimeQueryFilter
    {
        public RvmInstanceRevokingTimeQueryFilter() : base("revokingTime", ElementProperties.RVM_INSTANCE_REVOKING_TIME)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RVM_INSTANCE_OBSOLETE)]
    public class RvmInstanceObsoleteQueryFilter : BoolQueryFilter
    {
        /// <summary>
        /// Boolean base for the obsolete flag.
        /// </summary>
        public RvmInstanceObsoleteQueryFilter() : base("obsolete", ElementProperties.RVM_INSTANCE_OBSOLETE)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.RVM_INSTANCE_RESTRICTION_EXPIRATION_DATE)]
    public class RvmInstanceRestrictionExpirationDateQueryFilter : DateTimeQueryFilter
    {
        /// <summary>
        /// This has a restriction key but the bare name "expirationDate", without a "restriction."
        /// prefix.
        /// </summary>
        public RvmInstanceRestrictionExpirationDateQueryFilter() : base("expirationDate", ElementProperties.RVM_INSTANCE_RESTRICTION_EXPIRATION_DATE)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.RVM_INSTANCE_RESTRICTION_ACTIVATION_DATE)]
    public class RvmInstanceRestrictionActivationDateQueryFilter : DateTimeQueryFilter
    {
        /// <summary>
        /// Same pattern as the expiration date: a restriction key with the bare name
        /// "activationDate".
        /// </summary>
        public RvmInstanceRestrictionActivationDateQueryFilter() : base("activationDate", ElementProperties.RVM_INSTANCE_RESTRICTION_ACTIVATION_DATE)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RVM_INSTANCE_RESTRICTION_USB_PORTS)]
    public class RvmInstanceRestrictionUsbPortsQueryFilter : NumericQueryFilter
    {
        /// <summary>
        /// Numeric base for the USB port count, again with a bare name.
        /// </summary>
        public RvmInstanceRestrictionUsbPortsQueryFilter() : base("usbPorts", ElementProperties.RVM_INSTANCE_RESTRICTION_USB_PORTS)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.RVM_INSTANCE_RESTRICTION_ALLOW_SHERD_FOLDERS_SETTINGS)]
    public class RvmInstanceRestrictionAllowSharedFoldersSettingQueryFilter : BoolQueryFilter
    {
        /// <summary>
        /// The first of several boolean restriction filters in this file whose names start with
        /// "allow".
        /// </summary>
        public RvmInstanceRestrictionAllowSharedFoldersSettingQueryFilter() : base("allowSharedFoldersSetting", ElementProperties.RVM_INSTANCE_RESTRICTION_ALLOW_SHERD_FOLDERS_SETTINGS)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.RVM_INSTANCE_RESTRICTION_ALLOW_CHANGE_MEMORY_AND_CPU_SETTINGS)]
    public class RvmInstanceRestrictionAllowChangeMemoryAndCpuSettingsQueryFilter : BoolQueryFilter
    {
        /// <summary>
        /// Boolean base; the name combines the memory and CPU settings into one flag.
        /// </summary>
        public RvmInstanceRestrictionAllowChangeMemoryAndCpuSettingsQueryFilter() : base("allowChangeMemoryAndCpuSettings", ElementProperties.RVM_INSTANCE_RESTRICTION_ALLOW_CHANGE_MEMORY_AND_CPU_SETTINGS)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RVM_INSTANCE_RESTRICTION_ALLOW_FILE_COPY_OPERATIONS)]
    public class RvmInstanceRestrictionAllowFileCopyQueryFilter : BoolQueryFilter
    {
        public RvmInstanceRestrictionAllowFileCopyQueryFilter() : base("allowFileCopyOperations", ElementProperties.RVM_INSTANCE_RESTRICTION_ALLOW_FILE_COPY_OPERATIONS)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RVM_INSTANCE_OPTIMIZE_CPU_AND_MEMORY)]
    public class RvmInstanceRestrictionAllowOptimizeCpuAndMemoryQueryFilter : BoolQueryFilter
    {
        /// <summary>
        /// The key RVM_INSTANCE_OPTIMIZE_CPU_AND_MEMORY has no RESTRICTION part, although the class
        /// name does.
        /// </summary>
        public RvmInstanceRestrictionAllowOptimizeCpuAndMemoryQueryFilter() : base("allowOptimizeCpuAndMemory", ElementProperties.RVM_INSTANCE_OPTIMIZE_CPU_AND_MEMORY)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RVM_INSTANCE_RESTRICTION_ALLOW_FILE_DRAG_DROP_OPERATIONS)]
    public class RvmInstanceRestrictionAllowFileDragDropQueryFilter : BoolQueryFilter
    {
        public RvmInstanceRestrictionAllowFileDragDropQueryFilter() : base("allowFileDragDropOperations", ElementProperties.RVM_INSTANCE_RESTRICTION_ALLOW_FILE_DRAG_DROP_OPERATIONS)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RVM_INSTANCE_RESTRICTION_ALLOW_MULTIPLE_INSTANCES)]
    public class RvmInstanceRestrictionAllowMultipleInstancesQueryFilter : BoolQueryFilter
    {
        public RvmInstanceRestrictionAllowMultipleInstancesQueryFilter() : base("allowMultipleInstances", ElementProperties.RVM_INSTANCE_RESTRICTION_ALLOW_MULTIPLE_INSTANCES)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RVM_INSTANCE_RESTRICTION_REQUIRE_PASSWORD_CHANGE)]
    public class RvmInstanceRestrictionRequirePasswordChangeQueryFilter : BoolQueryFilter
    {
        /// <summary>
        /// Boolean base for the password-change requirement.
        /// </summary>
        public RvmInstanceRestrictionRequirePasswordChangeQueryFilter() : base("requirePasswordChange", ElementProperties.RVM_INSTANCE_RESTRICTION_REQUIRE_PASSWORD_CHANGE)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RVM_INSTANCE_RESTRICTION_SERVER_POLLING)]
    public class RvmInstanceRestrictionServerPollingQueryFilter : NumericQueryFilter
    {
        /// <summary>
        /// Numeric base for the server polling value; its units are a separate enum filter right
        /// after.
        /// </summary>
        public RvmInstanceRestrictionServerPollingQueryFilter() : base("serverPolling", ElementProperties.RVM_INSTANCE_RESTRICTION_SERVER_POLLING)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RVM_INSTANCE_RESTRICTION_SERVER_POLLING_UNITS)]
    public class RvmInstanceRestrictionServerPollingUnitsQueryFilter : EnumQueryFilter
    {
        /// <summary>
        /// EnumQueryFilter base, so the polling value and its units are filtered independently.
        /// </summary>
        public RvmInstanceRestrictionServerPollingUnitsQueryFilter() : base("serverPollingUnits", ElementProperties.RVM_INSTANCE_RESTRICTION_SERVER_POLLING_UNITS)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RVM_INSTANCE_RESTRICTION_SERVER_URL)]
    public class RvmInstanceRestrictionServerUrlQueryFilter : StringQueryFilter
    {
        /// <summary>
        /// String base for the server URL.
        /// </summary>
        public RvmInstanceRestrictionServerUrlQueryFilter() : base("serverUrl", ElementProperties.RVM_INSTANCE_RESTRICTION_SERVER_URL)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RVM_INSTANCE_RESTRICTION_CACHE_LIFETIME)]
    public class RvmInstanceRestrictionCacheLifetimeQueryFilter : NumericQueryFilter
    {
        /// <summary>
        /// Numeric base for the cache lifetime.
        /// </summary>
        public RvmInstanceRestrictionCacheLifetimeQueryFilter() : base("cacheLifetime", ElementProperties.RVM_INSTANCE_RESTRICTION_CACHE_LIFETIME)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.RVM_INSTANCE_RESTRICTION_PASSWORD_SALT)]
    public class RvmInstanceRestrictionPasswordSaltQueryFilter : StringQueryFilter
    {
        /// <summary>
        /// String base, the same as the other text restriction fields.
        /// </summary>
        public RvmInstanceRestrictionPasswordSaltQueryFilter() : base("passwordSalt", ElementProperties.RVM_INSTANCE_RESTRICTION_PASSWORD_SALT)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.RVM_INSTANCE_RESTRICTION_SHOW_WARNING_MESSAGE)]
    public class RvmInstanceRestrictionShowWarningMsgQueryFilter : BoolQueryFilter
    {
        /// <summary>
        /// Boolean base for the warning-message flag.
        /// </summary>
        public RvmInstanceRestrictionShowWarningMsgQueryFilter() : base("showWarningMsg", ElementProperties.RVM_INSTANCE_RESTRICTION_SHOW_WARNING_MESSAGE)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.RVM_INSTANCE_RESTRICTION_VERSION)]
    public class RvmInstanceRestrictionVersionQueryFilter : StringQueryFilter
    {
        /// <summary>
        /// DriverVersionQueryFilter also uses the name "version", but here it is paired with a
        /// different key and getter.
        /// </summary>
        public RvmInstanceRestrictionVersionQueryFilter() : base("version", ElementProperties.RVM_INSTANCE_RESTRICTION_VERSION)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RVM_INSTANCE_SOURCE_VM_NAME)]
    public class RvmInstanceSourceVmNameQueryFilter: StringQueryFilter
    {
        /// <summary>
        /// The dotted name "sourceVm.name" is passed unchanged, like the restriction and user
        /// names.
        /// </summary>
        public RvmInstanceSourceVmNameQueryFilter() : base("sourceVm.name", ElementProperties.RVM_INSTANCE_SOURCE_VM_NAME)
        {
            PageGetter = new RvmInstancePageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.RVM_INSTANCE_ALLOW_VIRTUAL_SWITCH)]
    public class RvmInstanceAllowVirtualSwitchQueryFilter : BoolQueryFilter
    {
        public RvmInstanceAllowVirtualSwitchQueryFilter() : base("allowVirtualSwitch", ElementProperties.RVM_INSTANCE_ALLOW_VIRTUAL_SWITCH)
        {
            // Unlike the filters above, this one attaches an RvmRestrictionPageGetter, even though
            // its key is an RVM_INSTANCE key.
            PageGetter = new RvmRestrictionPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.RVM_INSTANCE_CONNECTION_TYPE)]
    public class RvmInstanceConnectionTypeQueryFilter: NumericQueryFilter
    {
        public RvmInstanceConnectionTypeQueryFilter() : base("connectionType", ElementProperties.RVM_INSTANCE_CONNECTION_TYPE)
        {
            // This also attaches an RvmRestrictionPageGetter;
            // RvmRestrictionConnectionTypeQueryFilter uses the same name "connectionType" with its
            // own key.
            PageGetter = new RvmRestrictionPageGetter(this);
        }
    }

    #endregion
}
