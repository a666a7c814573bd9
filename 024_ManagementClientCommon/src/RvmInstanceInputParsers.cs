/*
 * Binds each RVM instance property to an input parser. These cover identity and state fields,
 * revocation data, and a copy of each restriction setting. Each class has an empty body, so its
 * InputParserType key and its base class are its whole definition. The restriction-related parsers
 * use the same bases and enum arguments as their counterparts in the restriction file. Changing
 * one side without the other would make the two property sets parse differently.
 */
using Ralsalia.Common;
using Ralsalia.Common.Resources.DisplayEnums;
using Ralsalia.Management.Common.DisplayEnum;
using Ralsalia.Common.SerializedObjects;

namespace Management.ClientCommon
{
    [InputParserType(ElementProperties.RVM_INSTANCE_ID)]
    public class RvmInstanceIdInputParser : NumericLongInputParser { }

    [InputParserType(ElementProperties.RVM_INSTANCE_GUID)]
    public class RvmInstanceGuidInputParser : StringInputParser { }

    [InputParserType(ElementProperties.RVM_INSTANCE_MACHINE_NAME)]
    public class RvmInstanceMachineNameInputParser : StringInputParser { }

    [InputParserType(ElementProperties.RVM_INSTANCE_RESTRICTION_NAME)]
    public class RvmInstanceRestrictionNameInputParser : StringInputParser { }

    [InputParserType(ElementProperties.RVM_INSTANCE_RESTRICTION_ID)]
    public class RvmInstanceRestrictionIdInputParser : NumericLongInputParser { }

    [InputParserType(ElementProperties.RVM_INSTANCE_USER_NAME)]
    public class RvmInstanceUserNameInputParser : StringInputParser { }

    /// <summary>
    /// The mode goes through DisplayIntEnumInputParser with RvmInstanceStatusStringEnum as its
    /// generic argument; that argument, not the property key, chooses the enum.
    /// </summary>
    [InputParserType(ElementProperties.RVM_INSTANCE_MODE)]
    public class RvmInstanceModeInputParser : DisplayIntEnumInputParser<RvmInstanceStatusStringEnum> { }

    /// <summary>
    /// Progress derives from NumericIntInputParser and does not use the PercentageInputParser base
    /// that the gateway CPU uses.
    /// </summary>
    [InputParserType(ElementProperties.RVM_INSTANCE_PROGRESS)]
    public class RvmInstanceProgressInputParser : NumericIntInputParser { }

    /// <summary>
    /// Last sync, revoking time, and the restriction activation and expiration dates all derive
    /// from DateInputParser.
    /// </summary>
    [InputParserType(ElementProperties.RVM_INSTANCE_LAST_SYNC)]
    public class RvmInstanceLastSyncInputParser : DateInputParser { }

    /// <summary>
    /// This parser serves the entitlement ID key and shares NumericLongInputParser with
    /// RvmEntitlementIdInputParser, so both ends of the link parse alike.
    /// </summary>
    [InputParserType(ElementProperties.RVM_INSTANCE_ENTITLEMENT_ID)]
    public class RvmInstanceElementIdInputParser : NumericLongInputParser { }

    /// <summary>
    /// Revoked and obsolete are plain BoolInputParser flags, unlike the allow/block settings below,
    /// which use DisplayBoolEnumInputParser.
    /// </summary>
    [InputParserType(ElementProperties.RVM_INSTANCE_REVOKED)]
    public class RvmInstanceRevokedInputParser : BoolInputParser { }

    [InputParserType(ElementProperties.RVM_INSTANCE_REVOKING_USER)]
    public class RvmInstanceRevokingUserInputParser : StringInputParser { }

    [InputParserType(ElementProperties.RVM_INSTANCE_REVOKING_TIME)]
    public class RvmInstanceRevokingTimeInputParser : DateInputParser { }

    [InputParserType(ElementProperties.RVM_INSTANCE_OBSOLETE)]
    public class RvmInstanceObsoleteInputParser : BoolInputParser { }

    [InputParserType(ElementProperties.RVM_INSTANCE_RESTRICTION_EXPIRATION_DATE)]
    public class RvmInstanceRestrictionExpriationDateInputParser : DateInputParser { }

    [InputParserType(ElementProperties.RVM_INSTANCE_RESTRICTION_ACTIVATION_DATE)]
    public class RvmInstanceRestrictionActivationDateInputParser : DateInputParser { }

    /// <summary>
    /// USB ports use DisplayIntEnumInputParser with UsbPortsStringEnum, which matches
    /// RvmRestrictionUsbPortsInputParser.
    /// </summary>
    [InputParserType(ElementProperties.RVM_INSTANCE_RESTRICTION_USB_PORTS)]
    public class RvmInstanceRestrictionUsePortsInputParser : DisplayIntEnumInputParser<UsbPortsStringEnum> { }

    /// <summary>
    /// This setting and the permission settings that follow use DisplayBoolEnumInputParser with
    /// AllowBlockStringEnum, the same pairing as each matching restriction property, so one enum
    /// type argument serves every such flag.
    /// </summary>
    [InputParserType(ElementProperties.RVM_INSTANCE_RESTRICTION_ALLOW_SHERD_FOLDERS_SETTINGS)]
    public class RvmInstanceRestrictionAllowSharedFoldersSettingInputParser : DisplayBoolEnumInputParser<AllowBlockStringEnum> { }

    [InputParserType(ElementProperties.RVM_INSTANCE_RESTRICTION_ALLOW_CHANGE_MEMORY_AND_CPU_SETTINGS)]
    public class RvmInstanceRestrictionAllowChangeMemoryAndCpuSettingsInputParser : DisplayBoolEnumInputParser<AllowBlockStringEnum> { }

    [InputParserType(ElementProperties.RVM_INSTANCE_RESTRICTION_ALLOW_FILE_COPY_OPERATIONS)]
    public class RvmInstanceRestrictionAllowFileCopyInputParser : DisplayBoolEnumInputParser<AllowBlockStringEnum> { }

    [InputParserType(ElementProperties.RVM_INSTANCE_RESTRICTION_ALLOW_FILE_DRAG_DROP_OPERATIONS)]
    public class RvmInstanceRestrictionAllowFileDragDropInputParser : DisplayBoolEnumInputParser<AllowBlockStringEnum> { }

    [InputParserType(ElementProperties.RVM_INSTANCE_RESTRICTION_ALLOW_MULTIPLE_INSTANCES)]
    public class RvmInstanceRestrictionAllowMultipleInstancesInputParser : DisplayBoolEnumInputParser<AllowBlockStringEnum> { }

    /// <summary>
    /// Optimize CPU and memory is not keyed under RESTRICTION, but it still shares the
    /// AllowBlockStringEnum parser; so does the virtual switch setting.
    /// </summary>
    [InputParserType(ElementProperties.RVM_INSTANCE_OPTIMIZE_CPU_AND_MEMORY)]
    public class RvmInstanceOptimizeCpuAndMemoryInputParser : DisplayBoolEnumInputParser<AllowBlockStringEnum> { }

    /// <summary>
    /// Require password change and show warning message are plain BoolInputParser flags, as they
    /// are on the restriction itself.
    /// </summary>
    [InputParserType(ElementProperties.RVM_INSTANCE_RESTRICTION_REQUIRE_PASSWORD_CHANGE)]
    public class RvmInstanceRestrictionRequirePasswordChangeInputParser : BoolInputParser { }

    /// <summary>
    /// Server polling is split into two properties. The amount uses NumericLongInputParser, and the
    /// units property uses a parser that takes TimeUnitTypeStringEnum and TimeUnit as its two type
    /// arguments.
    /// </summary>
    [InputParserType(ElementProperties.RVM_INSTANCE_RESTRICTION_SERVER_POLLING)]
    public class RvmInstanceRestrictionServerPollingInputParser : NumericLongInputParser { }

    [InputParserType(ElementProperties.RVM_INSTANCE_RESTRICTION_SERVER_POLLING_UNITS)]
    public class RvmInstanceRestrictionServerPollingUnitsInputParser : DisplayEnumInputParser<TimeUnitTypeStringEnum, TimeUnit> { }

    /// <summary>
    /// Cache lifetime derives from NumericIntInputParser, while server polling uses
    /// NumericLongInputParser; both choices match the restriction file.
    /// </summary>
    [InputParserType(ElementProperties.RVM_INSTANCE_RESTRICTION_CACHE_LIFETIME)]
    public class RvmInstanceRestrictionCacheLifeTimeInputParser : NumericIntInputParser { }

    [InputParserType(ElementProperties.RVM_INSTANCE_RESTRICTION_SERVER_URL)]
    public class RvmInstanceRestrictionServerUrlInputParser : StringInputParser { }

    [InputParserType(ElementProperties.RVM_INSTANCE_RESTRICTION_SHOW_WARNING_MESSAGE)]
    public class RvmInstanceRestrictionShowWarningMsgInputParser : BoolInputParser { }

    [InputParserType(ElementProperties.RVM_INSTANCE_SOURCE_VM_NAME)]
    public class RvmInstanceSourceVmNameInputParser : StringInputParser { }

    [InputParserType(ElementProperties.RVM_INSTANCE_ALLOW_VIRTUAL_SWITCH)]
    public class RvmInstanceAllowVirtualSwitchInputParser : DisplayBoolEnumInputParser<AllowBlockStringEnum> { }

    /// <summary>
    /// Connection type uses DisplayIntEnumInputParser with ConnectionTypeStringEnum, as
    /// RvmRestrictionConnectionTypeInputParser does.
    /// </summary>
    [InputParserType(ElementProperties.RVM_INSTANCE_CONNECTION_TYPE)]
    public class RvmInstanceConnectionTypeInputParser : DisplayIntEnumInputParser<ConnectionTypeStringEnum> { }

}
