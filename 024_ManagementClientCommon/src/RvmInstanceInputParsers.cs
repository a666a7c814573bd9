using Ralsalia.Common;
using Ralsalia.Common.Resources.DisplayEnums;
using Ralsalia.Management.Common.DisplayEnum;
using Ralsalia.Common.SerializedObjects;

namespace Management.ClientCommon
{
    /// <summary>
    /// Instance ids are read as 64-bit numbers, matching the restriction and element ids below.
    /// </summary>
    [InputParserType(ElementProperties.RvmInstanceId)]
    public class RvmInstanceIdInputParser : NumericLongInputParser { }

    [InputParserType(ElementProperties.RvmInstanceGuid)]
    public class RvmInstanceGuidInputParser : StringInputParser { }

    [InputParserType(ElementProperties.RvmInstanceMachineName)]
    public class RvmInstanceMachineNameInputParser : StringInputParser { }

    [InputParserType(ElementProperties.RvmInstanceRestrictionName)]
    public class RvmInstanceRestrictionNameInputParser : StringInputParser { }

    [InputParserType(ElementProperties.RvmInstanceRestrictionId)]
    public class RvmInstanceRestrictionIdInputParser : NumericLongInputParser { }

    [InputParserType(ElementProperties.RvmInstanceUserName)]
    public class RvmInstanceUserNameInputParser : StringInputParser { }

    /// <summary>
    /// The mode is stored as an int and shown through the instance status display enum.
    /// </summary>
    [InputParserType(ElementProperties.RvmInstanceMode)]
    public class RvmInstanceModeInputParser : DisplayIntEnumInputParser<RvmInstanceStatusStringEnum> { }

    /// <summary>
    /// Progress is a plain int with no percentage formatting, unlike the gateway CPU value.
    /// </summary>
    [InputParserType(ElementProperties.RvmInstanceProgress)]
    public class RvmInstanceProgressInputParser : NumericIntInputParser { }

    [InputParserType(ElementProperties.RvmInstanceLastSync)]
    public class RvmInstanceLastSyncInputParser : DateInputParser { }

    [InputParserType(ElementProperties.RvmInstanceElementId)]
    public class RvmInstanceElementIdInputParser : NumericLongInputParser { }

    /// <summary>
    /// Revoked and obsolete are plain booleans, not allow/block display values.
    /// </summary>
    [InputParserType(ElementProperties.RvmInstanceRevoked)]
    public class RvmInstanceRevokedInputParser : BoolInputParser { }

    [InputParserType(ElementProperties.RvmInstanceRevokingUser)]
    public class RvmInstanceRevokingUserInputParser : StringInputParser { }

    [InputParserType(ElementProperties.RvmInstanceRevokingTime)]
    public class RvmInstanceRevokingTimeInputParser : DateInputParser { }

    [InputParserType(ElementProperties.RvmInstanceObsolete)]
    public class RvmInstanceObsoleteInputParser : BoolInputParser { }

    /// <summary>
    /// The misspelled property name is kept as it stands because it must match the
    /// ElementProperties member.
    /// </summary>
    [InputParserType(ElementProperties.RvmInstanceRestrictionExpriationDate)]
    public class RvmInstanceRestrictionExpriationDateInputParser : DateInputParser { }

    [InputParserType(ElementProperties.RvmInstanceRestrictionActivationDate)]
    public class RvmInstanceRestrictionActivationDateInputParser : DateInputParser { }

    /// <summary>
    /// USB port use is an int mapped through its own display enum, not an allow/block flag.
    /// </summary>
    [InputParserType(ElementProperties.RvmInstanceRestrictionUsePorts)]
    public class RvmInstanceRestrictionUsePortsInputParser : DisplayIntEnumInputParser<UsbPortsStringEnum> { }

    /// <summary>
    /// The allow settings below all show a boolean as allow or block through the same display enum,
    /// so changing that enum changes every one of them.
    /// </summary>
    [InputParserType(ElementProperties.RvmInstanceRestrictionAllowSharedFoldersSetting)]
    public class RvmInstanceRestrictionAllowSharedFoldersSettingInputParser : DisplayBoolEnumInputParser<AllowBlockStringEnum> { }

    [InputParserType(ElementProperties.RvmInstanceRestrictionAllowChangeMemoryAndCpuSettings)]
    public class RvmInstanceRestrictionAllowChangeMemoryAndCpuSettingsInputParser : DisplayBoolEnumInputParser<AllowBlockStringEnum> { }

    [InputParserType(ElementProperties.RvmInstanceRestrictionAllowFileCopy)]
    public class RvmInstanceRestrictionAllowFileCopyInputParser : DisplayBoolEnumInputParser<AllowBlockStringEnum> { }

    [InputParserType(ElementProperties.RvmInstanceRestrictionAllowFileDragDrop)]
    public class RvmInstanceRestrictionAllowFileDragDropInputParser : DisplayBoolEnumInputParser<AllowBlockStringEnum> { }

    [InputParserType(ElementProperties.RvmInstanceRestrictionAllowMultipleInstances)]
    public class RvmInstanceRestrictionAllowMultipleInstancesInputParser : DisplayBoolEnumInputParser<AllowBlockStringEnum> { }

    /// <summary>
    /// CPU and memory optimisation also shows through the allow/block enum, though it lacks the
    /// Restriction prefix.
    /// </summary>
    [InputParserType(ElementProperties.RvmInstanceOptimizeCpuAndMemory)]
    public class RvmInstanceOptimizeCpuAndMemoryInputParser : DisplayBoolEnumInputParser<AllowBlockStringEnum> { }

    [InputParserType(ElementProperties.RvmInstanceRestrictionRequirePasswordChange)]
    public class RvmInstanceRestrictionRequirePasswordChangeInputParser : BoolInputParser { }

    /// <summary>
    /// The polling value is a bare number; its unit is a separate property read by the next parser,
    /// so both must change together.
    /// </summary>
    [InputParserType(ElementProperties.RvmInstanceRestrictionServerPolling)]
    public class RvmInstanceRestrictionServerPollingInputParser : NumericLongInputParser { }

    /// <summary>
    /// Units map between the display enum and the TimeUnit type, unlike the int-backed enums here.
    /// </summary>
    [InputParserType(ElementProperties.RvmInstanceRestrictionServerPollingUnits)]
    public class RvmInstanceRestrictionServerPollingUnitsInputParser : DisplayEnumInputParser<TimeUnitTypeStringEnum, TimeUnit> { }

    [InputParserType(ElementProperties.RvmInstanceRestrictionCacheLifeTime)]
    public class RvmInstanceRestrictionCacheLifeTimeInputParser : NumericIntInputParser { }

    [InputParserType(ElementProperties.RvmInstanceRestrictionServerUrl)]
    public class RvmInstanceRestrictionServerUrlInputParser : StringInputParser { }

    [InputParserType(ElementProperties.RvmInstanceRestrictionShowWarningMsg)]
    public class RvmInstanceRestrictionShowWarningMsgInputParser : BoolInputParser { }

    [InputParserType(ElementProperties.RvmInstanceSourceVmName)]
    public class RvmInstanceSourceVmNameInputParser : StringInputParser { }

    [InputParserType(ElementProperties.RvmInstanceAllowVirtualSwitch)]
    public class RvmInstanceAllowVirtualSwitchInputParser : DisplayBoolEnumInputParser<AllowBlockStringEnum> { }

    /// <summary>
    /// Connection type uses the same display enum as the restriction's connection type, so the two
    /// columns show alike.
    /// </summary>
    [InputParserType(ElementProperties.RvmInstanceConnectionType)]
    public class RvmInstanceConnectionTypeInputParser : DisplayIntEnumInputParser<ConnectionTypeStringEnum> { }

}
