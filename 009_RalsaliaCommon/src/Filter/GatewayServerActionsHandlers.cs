/*
 * Ties filterable columns to the filter actions they offer, with one empty subclass per column.
 * Each class pairs one ElementProperties key, given through the ColumnSupportedActionsType
 * attribute, with one of six base handlers: numeric, string, bool, time span, date or display
 * enum. No class adds a member, so a column's behaviour comes wholly from its base class together
 * with its attribute key. The columns fall into groups for gateway servers, source VMs,
 * entitlements, restrictions, instances, source VM images, directory users and groups, and
 * combined management nodes. A further column follows the same shape: an attribute naming its key,
 * and the base that fits its values.
 */
namespace Ralsalia.Common.Filter
{
    /// <summary>
    /// Used memory is filtered as a number. The body adds nothing, so changing which actions this
    /// column offers means changing its base class.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.GATEWAY_SERVER_USED_MEMORY)]
    public class GatewayServerUsedMemorySupportedActionsHandler : NumericSupportedActionsHandler
    {
    }

    /// <summary>
    /// Total RAM shares the numeric base with used memory, so the two columns get the same action
    /// set and are filtered the same way.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.GATEWAY_SERVER_TOTAL_RAM)]
    public class GatewayServerTotalRamSupportedActionsHandler : NumericSupportedActionsHandler
    {
    }

    /// <summary>
    /// Certificate subject and issuer use the string base rather than a structured type, so any
    /// part of a certificate name can only be matched through the text actions that base supplies.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.GATEWAY_SERVER_CERTIFICATE_SUB)]
    public class GatewayServerCertSubSupportedActionsHandler : StringSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.GATEWAY_SERVER_CERTIFICATE_ISSUER)]
    public class GatewayServerCertIssuerSupportedActionsHandler : StringSupportedActionsHandler
    {
    }

    /// <summary>
    /// The LDAPS switch uses the bool base, while the server and bind user beside it use the string
    /// base. Each key gets exactly one base, so parts of the same setting are filtered in different
    /// ways.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.GATEWAY_SERVER_LDAPS_ENABLED)]
    public class GatewayServerLDAPSSupportedActionsHandler : BoolSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.GATEWAY_SERVER_LDAPS_SERVER)]
    public class GatewayServerLDAPServerSupportedActionsHandler : StringSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.GATEWAY_SERVER_LDAPS_BIND_USER)]
    public class GatewayServerLDAPUserSupportedActionsHandler : StringSupportedActionsHandler
    {
    }

    /// <summary>
    /// Token time is the only column here on the time span base. It is kept apart from the date
    /// base used by the expiration, activation, last sync and revoking time columns further down.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.GATEWAY_SERVER_TOKEN_TIME)]
    public class GatewayServerTokenTimeActionsHandler : TimeSpanSupportedActionsHandler
    {
    }

    /// <summary>
    /// Source VM ids use the numeric base while the GUID next to them uses the string base. The
    /// same split between a numeric id and a string GUID recurs for entitlements, restrictions and
    /// instances.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.RVM_SOURCE_VM_ID)]
    public class RvmSourceVmIdActionsHandler : NumericSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_SOURCE_VM_GUID)]
    public class RvmSourceVmGuidActionsHandler : StringSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_SOURCE_VM_NAME)]
    public class RvmSourceVmNameActionsHandler : StringSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_SOURCE_VM_DESCRIPTION)]
    public class RvmSourceVmDescriptionActionsHandler : StringSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_SOURCE_VM_URL)]
    public class RvmSourceVmUrlActionsHandler : StringSupportedActionsHandler
    {
    }

    /// <summary>
    /// The source VM's image column is filtered as text and is a separate key from the source VM
    /// image columns further down, which have their own id, encoding, data and type keys.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.RVM_SOURCE_VM_IMAGE)]
    public class RvmSourceVmImageActionsHandler : StringSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_SOURCE_VM_EULA)]
    public class RvmSourceVmEulaActionsHandler : StringSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_SOURCE_VM_BIOS_ID)]
    public class RvmSourceVmbIOSiDActionsHandler : StringSupportedActionsHandler
    {
    }

    /// <summary>
    /// Every entitlement id column, including those pointing at a source VM, restriction, upload
    /// policy or base image, takes the numeric base. They therefore filter as plain numbers rather
    /// than through the record they refer to.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.RVM_ENTITLEMENT_ID)]
    public class RvmEntitlementIdActionsHandler : NumericSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_ENTITLEMENT_GUID)]
    public class RvmEntitlementGuidActionsHandler : StringSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_ENTITLEMENT_NAME)]
    public class RvmEntitlementNameActionsHandler : StringSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_ENTITLEMENT_DOWNLOAD_URL)]
    public class RvmEntitlementDownloadUrlActionsHandler : StringSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_ENTITLEMENT_SOURCE_VM_ID)]
    public class RvmEntitlementSourceVmIdActionsHandler : NumericSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_ENTITLEMENT_RESTRICTION_ID)]
    public class RvmEntitlementRestrictionIdActionsHandler : NumericSupportedActionsHandler
    {
    }

    /// <summary>
    /// The source VM name, description and URL shown on an entitlement have their own keys,
    /// distinct from the RVM_SOURCE_VM keys above, so each set of columns is filtered on its own.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.RVM_ENTITLEMENT_SOURCE_VM_NAME)]
    public class RvmEntitlementSourceVmNameActionsHandler : StringSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_ENTITLEMENT_SOURCE_VM_DESCRIPTION)]
    public class RvmEntitlementSourceVmDescriptionActionsHandler : StringSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_ENTITLEMENT_SOURCE_VM_URL)]
    public class RvmEntitlementSourceVmUrlActionsHandler : StringSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_ENTITLEMENT_UPLOAD_POLICY_ID)]
    public class RvmEntitlementUploadPolicyIdActionsHandler : NumericSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_ENTITLEMENT_BASE_IMAGE_ID)]
    public class RvmEntitlementBaseImageIdActionsHandler : NumericSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_ENTITLEMENT_RESTRICTION_NAME)]
    public class RvmEntitlementRestrictionNameActionsHandler : StringSupportedActionsHandler
    {
    }

    /// <summary>
    /// The restriction expiration date seen from an entitlement uses the date base, the same base
    /// as the restriction's own expiration date column further down.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.RVM_ENTITLEMENT_RESTRICTION_EXPIRATION_DATE)]
    public class RvmEntitlementRestrictionExperationDateActionsHandler : DateSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_RESTRICTION_ID)]
    public class RvmRestrictionIdActionsHandler : NumericSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_RESTRICTION_GUID)]
    public class RvmRestrictionGuidActionsHandler : StringSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_RESTRICTION_NAME)]
    public class RvmRestrictionNameActionsHandler : StringSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_RESTRICTION_DESCRIPTION)]
    public class RvmRestrictionDescriptionActionsHandler : StringSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_RESTRICTION_EXPIRATION_DATE)]
    public class RvmRestrictionExpirationDateActionsHandler : DateSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_RESTRICTION_ACTIVATION_DATE)]
    public class RvmRestrictionActivationDateActionsHandler : DateSupportedActionsHandler
    {
    }

    /// <summary>
    /// Restriction permission settings such as USB ports, connection type, shared folders, file
    /// copy and drag and drop take the display enum base rather than bool. The password change
    /// requirement and the show-warning flag use the bool base instead.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.RVM_RESTRICTION_USB_PORTS)]
    public class RvmRestrictionUsbPortsActionsHandler : DisplayEnumSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_RESTRICTION_CONNECTION_TYPE)]
    public class RvmRestrictionConnectionTypeActionsHandler : DisplayEnumSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_RESTRICTION_ALLOW_SHERD_FOLDERS_SETTINGS)]
    public class RvmRestrictionAllowSharedFoldersSettingActionsHandler : DisplayEnumSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_RESTRICTION_ALLOW_CHANGE_MEMORY_AND_CPU_SETTINGS)]
    public class RvmRestrictionAllowChangeMemoryAndCpuSettingsActionsHandler : DisplayEnumSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_RESTRICTION_OPTIMIZE_CPU_AND_MEMORY)]
    public class RvmRestrictionAllowOptimizeCpuAndMemoryActionsHandler : DisplayEnumSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_RESTRICTION_ALLOW_VIRTUAL_SWITCH)]
    public class RvmRestrictionAllowVirtualSwitchActionsHandler : DisplayEnumSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_RESTRICTION_ALLOW_FILE_COPY_OPERATIONS)]
    public class RvmRestrictionAllowFileCopyOperationsActionsHandler : DisplayEnumSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_RESTRICTION_ALLOW_FILE_DRAG_DROP_OPERATIONS)]
    public class RvmRestrictionAllowFileDragDropOperationsActionsHandler : DisplayEnumSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_RESTRICTION_ALLOW_MULTIPLE_INSTANCES)]
    public class RvmRestrictionAllowMultipleInstancesActionsHandler : DisplayEnumSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_RESTRICTION_REQUIRE_PASSWORD_CHANGE)]
    public class RvmRestrictionRequirePasswordChangeOperationsActionsHandler : BoolSupportedActionsHandler
    {
    }

    /// <summary>
    /// Server polling is split over two columns: the amount takes the numeric base and the units
    /// take the display enum base. A filter on a polling interval therefore works on the number and
    /// the unit separately.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.RVM_RESTRICTION_SERVER_POLLING)]
    public class RvmRestrictionServerPollingActionsHandler : NumericSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_RESTRICTION_SERVER_POLLING_UNITS)]
    public class RvmRestrictionServerPollingUnitsActionsHandler : DisplayEnumSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_RESTRICTION_NUM_VMS)]
    public class RvmRestrictionNumVmsActionsHandler : NumericSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_RESTRICTION_SERVER_URL)]
    public class RvmRestrictionServerUrlActionsHandler : StringSupportedActionsHandler
    {
    }

    /// <summary>
    /// The restriction password is a string column, so it is matched with the same text actions as
    /// names and URLs.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.RVM_RESTRICTION_RESTRICTION_PASSWORD)]
    public class RvmRestrictionPasswordActionsHandler : StringSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_RESTRICTION_CACHE_LIFETIME)]
    public class RvmRestrictionCacheLifetimeActionsHandler : NumericSupportedActionsHandler
    {
    }

    /// <summary>
    /// The expiration message, show-warning flag, warning text and warning time are four separate
    /// keys using the string, bool, string and numeric bases. A filter on one of them does not
    /// involve the others.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.RVM_RESTRICTION_EXPIRATION_MESSAGE)]
    public class RvmRestrictionExpirationMessageActionsHandler : StringSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_RESTRICTION_SHOW_WARNING_MESSAGE)]
    public class RvmRestrictionShowWarningMessageActionsHandler : BoolSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_RESTRICTION_WARNING_MESSAGE_TEXT)]
    public class RvmRestrictionWarningMessageTextActionsHandler : StringSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_RESTRICTION_WARNING_MESSAGE_TIME)]
    public class RvmRestrictionWarningMessageTimeActionsHandler : NumericSupportedActionsHandler
    {
    }

    /// <summary>
    /// Restriction version uses the numeric base, so versions compare as numbers here, unlike the
    /// management node version near the end, which is matched as text.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.RVM_RESTRICTION_VERSION)]
    public class RvmRestrictionVersionActionsHandler : NumericSupportedActionsHandler
    {
    }

    /// <summary>
    /// Entitlement count is a numeric column on the restriction itself and is separate from the
    /// entitlement columns above.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.RVM_RESTRICTION_ENTITLEMENT_COUNT)]
    public class RvmRestrictionEntitlementCountActionsHandler : NumericSupportedActionsHandler
    {
    }

    /// <summary>
    /// Each instance column that restates a restriction setting uses the same base as the matching
    /// restriction column. This covers the expiration and activation dates, the permission enums,
    /// the password change and warning flags, polling amount and units, server URL, cache lifetime,
    /// version, virtual switch and connection type.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.RVM_INSTANCE_ID)]
    public class RvmInstanceIdActionsHandler : NumericSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_INSTANCE_GUID)]
    public class RvmInstanceGuidActionsHandler : StringSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_INSTANCE_MACHINE_NAME)]
    public class RvmInstanceMachineNameActionsHandler : StringSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_INSTANCE_RESTRICTION_NAME)]
    public class RvmInstanceRestrictionNameActionsHandler : StringSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_INSTANCE_USER_NAME)]
    public class RvmInstanceUserNameActionsHandler : StringSupportedActionsHandler
    {
    }
    
    [ColumnSupportedActionsType(ElementProperties.RVM_INSTANCE_USER_SID)]
    public class RvmInstanceUserSidActionsHandler : StringSupportedActionsHandler
    {
    }

    /// <summary>
    /// Instance mode uses the display enum base, while progress just below is numeric.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.RVM_INSTANCE_MODE)]
    public class RvmInstanceModeActionsHandler : DisplayEnumSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_INSTANCE_PROGRESS)]
    public class RvmInstanceProgressActionsHandler : NumericSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_INSTANCE_LAST_SYNC)]
    public class RvmInstanceLastSyncActionsHandler : DateSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_INSTANCE_ENTITLEMENT_ID)]
    public class RvmInstanceEntitlementIdActionsHandler : NumericSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_INSTANCE_RESTRICTION_ID)]
    public class RvmInstanceRestrictionIdActionsHandler : NumericSupportedActionsHandler
    {
    }

    /// <summary>
    /// The revoked and obsolete flags use the bool base. The revoking user and revoking time beside
    /// them use the string and date bases, so who revoked and when are filtered apart from whether.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.RVM_INSTANCE_REVOKED)]
    public class RvmInstanceRevokedActionsHandler : BoolSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_INSTANCE_REVOKING_USER)]
    public class RvmInstanceRevokingUserActionsHandler : StringSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_INSTANCE_REVOKING_TIME)]
    public class RvmInstanceRevokingTimeActionsHandler : DateSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_INSTANCE_OBSOLETE)]
    public class RvmInstanceObsoleteActionsHandler : BoolSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_INSTANCE_RESTRICTION_EXPIRATION_DATE)]
    public class RvmInstanceRestrictionExpirationDateActionsHandler : DateSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_INSTANCE_RESTRICTION_ACTIVATION_DATE)]
    public class RvmInstanceRestrictionActivationDateActionsHandler : DateSupportedActionsHandler
    {
    }

    /// <summary>
    /// The instance-side permission columns mirror the restriction-side ones above with the display
    /// enum base. The instance set has no column for the number of VMs, the password, the
    /// expiration message or the warning text and time.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.RVM_INSTANCE_RESTRICTION_USB_PORTS)]
    public class RvmInstanceRestrictionUsbPortsActionsHandler : DisplayEnumSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_INSTANCE_RESTRICTION_ALLOW_SHERD_FOLDERS_SETTINGS)]
    public class RvmInstanceRestrictionAllowSharedFoldersSettingActionsHandler : DisplayEnumSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_INSTANCE_RESTRICTION_ALLOW_CHANGE_MEMORY_AND_CPU_SETTINGS)]
    public class RvmInstanceRestrictionAllowChangeMemoryAndCpuSettingsActionsHandler : DisplayEnumSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_INSTANCE_RESTRICTION_ALLOW_FILE_COPY_OPERATIONS)]
    public class RvmInstanceRestrictionAllowFileCopyOperationsActionsHandler : DisplayEnumSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_INSTANCE_OPTIMIZE_CPU_AND_MEMORY)]
    public class RvmInstanceRestrictionAllowOptimizeCpuAndMemoryHandler : DisplayEnumSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_INSTANCE_RESTRICTION_ALLOW_FILE_DRAG_DROP_OPERATIONS)]
    public class RvmInstanceRestrictionAllowFileDragDropOperationsActionsHandler : DisplayEnumSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_INSTANCE_RESTRICTION_ALLOW_MULTIPLE_INSTANCES)]
    public class RvmInstanceRestrictionAllowMultipleInstancesActionsHandler : DisplayEnumSupportedActionsHandler
    {
    }

    /// <summary>
    /// The password change requirement stays on the bool base for instances, as it does for
    /// restrictions, while the neighbouring permission settings use display enum.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.RVM_INSTANCE_RESTRICTION_REQUIRE_PASSWORD_CHANGE)]
    public class RvmInstanceRestrictionRequirePasswordChangeOperationsActionsHandler : BoolSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_INSTANCE_RESTRICTION_SERVER_POLLING)]
    public class RvmInstanceRestrictionServerPollingActionsHandler : NumericSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_INSTANCE_RESTRICTION_SERVER_POLLING_UNITS)]
    public class RvmInstanceRestrictionServerPollingUnitsActionsHandler : DisplayEnumSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_INSTANCE_RESTRICTION_SERVER_URL)]
    public class RvmInstanceRestrictionServerUrlActionsHandler : StringSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_INSTANCE_RESTRICTION_CACHE_LIFETIME)]
    public class RvmInstanceRestrictionCacheLifetimeActionsHandler : NumericSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_INSTANCE_RESTRICTION_SHOW_WARNING_MESSAGE)]
    public class RvmInstanceRestrictionShowWarningMessageActionsHandler : BoolSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_INSTANCE_RESTRICTION_VERSION)]
    public class RvmInstanceRestrictionVersionActionsHandler : NumericSupportedActionsHandler
    {
    }
    /// <summary>
    /// Source VM name, virtual switch and connection type for an instance use instance-prefixed
    /// keys without the restriction part. They keep the same bases as the matching restriction and
    /// source VM columns.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.RVM_INSTANCE_SOURCE_VM_NAME)]
    public class RvmInstanceSourceVmNameActionsHandler : StringSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_INSTANCE_ALLOW_VIRTUAL_SWITCH)]
    public class RvmInstanceAllowVirtualSwitchActionsHandler : DisplayEnumSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_INSTANCE_CONNECTION_TYPE)]
    public class RvmInstanceConnectionTypeActionsHandler : DisplayEnumSupportedActionsHandler
    {
    }
    //VmImage

    [ColumnSupportedActionsType(ElementProperties.RVM_SOURCE_VM_IMAGE_ID)]
    public class RvmSourceVmImageIdActionsHandler : NumericSupportedActionsHandler
    {
    }

    /// <summary>
    /// Image encoding, data and type are all filtered as strings, so even the image data column
    /// gets only the text action set. The image id above uses the numeric base.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.RVM_SOURCE_VM_IMAGE_BINARY_ENCODING)]
    public class RvmSourceVmImageBinaryEncodingActionsHandler : StringSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_SOURCE_VM_IMAGE_IMAGE_DATA)]
    public class RvmSourceVmImageImageDataActionsHandler : StringSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.RVM_SOURCE_VM_IMAGE_TYPE)]
    public class RvmSourceVmImageTypeActionsHandler : StringSupportedActionsHandler
    {
    }


    /// <summary>
    /// Directory users and groups have one numeric id and three string columns for name, user name
    /// and SID. Whether an entry is a group, and whether it is obsolete, use the bool base.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.ACTIVE_DIRECTORY_USERS_AND_GROUPS_ID)]
    public class ADUsersAndGroupsIdActionsHandler : NumericSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.ACTIVE_DIRECTORY_USERS_AND_GROUPS_NAME)]
    public class ADUsersAndGroupsNameActionsHandler : StringSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.ACTIVE_DIRECTORY_USERS_AND_GROUPS_USERNAME)]
    public class ADUsersAndGroupsUserNameActionsHandler : StringSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.ACTIVE_DIRECTORY_USERS_AND_GROUPS_SID)]
    public class ADUsersAndGroupsSidActionsHandler : StringSupportedActionsHandler
    {
    }

    /// <summary>
    /// The group flag is a bool, so a filter here splits users from groups rather than matching on
    /// any name text.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.ACTIVE_DIRECTORY_USERS_AND_GROUPS_IS_GROUP)]
    public class ADUsersAndGroupsIsGroupActionsHandler : BoolSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.ACTIVE_DIRECTORY_USERS_AND_GROUPS_OBSOLETE)]
    public class ADUsersAndGroupsObsoleteActionsHandler : BoolSupportedActionsHandler
    {
    }


    /// <summary>
    /// Management node id, CPU, RAM and total RAM use the numeric base, while name, version and
    /// volume path use the string base.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.COMBINED_MGMT_NODE_ID)]
    public class CombinedMgmtNodeIdActionsHandler : NumericSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.COMBINED_MGMT_NODE_CPU)]
    public class CombinedMgmtNodeCpuActionsHandler : NumericSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.COMBINED_MGMT_NODE_RAM)]
    public class CombinedMgmtNodeRamActionsHandler : NumericSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.COMBINED_MGMT_NODE_TOTAL_RAM)]
    public class CombinedMgmtNodeTotalRamActionsHandler : NumericSupportedActionsHandler
    {
    }

    [ColumnSupportedActionsType(ElementProperties.COMBINED_MGMT_NODE_NAME)]
    public class CombinedMgmtNodeNameActionsHandler : StringSupportedActionsHandler
    {
    }

    /// <summary>
    /// Node version is on the string base, so its values are matched as text rather than ordered as
    /// numbers. This differs from the numeric restriction version columns above.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.COMBINED_MGMT_NODE_VERSION)]
    public class CombinedMgmtNodeVersionActionsHandler : StringSupportedActionsHandler
    {
    }

    /// <summary>
    /// The volume path is matched as text in the same way as the node name and version.
    /// </summary>
    [ColumnSupportedActionsType(ElementProperties.COMBINED_MGMT_NODE_MONGO_VOLUME_PATH)]
    public class CombinedMgmtNodeMongoVolumePathActionsHandler : StringSupportedActionsHandler
    {
    }
}
