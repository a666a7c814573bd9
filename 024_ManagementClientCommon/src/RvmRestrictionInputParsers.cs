using Ralsalia.Common;
using Ralsalia.Common.Resources.DisplayEnums;
using Ralsalia.Management.Common.DisplayEnum;
using Ralsalia.Common.SerializedObjects;

namespace Management.ClientCommon
{
    /// <summary>
    /// These parsers mirror the restriction columns copied onto instances; keep the matching pairs
    /// on the same base class so both views agree.
    /// </summary>
    [InputParserType(ElementProperties.RvmRestrictionId)]
    public class RvmRestrictionIdInputParser : NumericLongInputParser { }

    [InputParserType(ElementProperties.RvmRestrictionGuid)]
    public class RvmRestrictionGuidInputParser : StringInputParser { }

    [InputParserType(ElementProperties.RvmRestrictionName)]
    public class RvmRestrictionNameInputParser : StringInputParser { }

    [InputParserType(ElementProperties.RvmRestrictionDescription)]
    public class RvmRestrictionDescriptionInputParser : StringInputParser { }

    /// <summary>
    /// The misspelled property name must match its ElementProperties member.
    /// </summary>
    [InputParserType(ElementProperties.RvmRestrictionExpriationDate)]
    public class RvmRestrictionExpriationDateInputParser : DateInputParser { }

    [InputParserType(ElementProperties.RvmRestrictionActivationDate)]
    public class RvmRestrictionActivationDateInputParser : DateInputParser { }

    /// <summary>
    /// USB ports use the same display enum as the instance's USB port setting.
    /// </summary>
    [InputParserType(ElementProperties.RvmRestrictionUsbPorts)]
    public class RvmRestrictionUsbPortsInputParser : DisplayIntEnumInputParser<UsbPortsStringEnum> { }

    [InputParserType(ElementProperties.RvmRestrictionConnectionType)]
    public class RvmRestrictionConnectionTypeInputParser : DisplayIntEnumInputParser<ConnectionTypeStringEnum> { }

    [InputParserType(ElementProperties.RvmRestrictionAllowSharedFoldersSetting)]
    public class RvmRestrictionAllowSharedFoldersSettingInputParser : DisplayBoolEnumInputParser<AllowBlockStringEnum> { }

    [InputParserType(ElementProperties.RvmRestrictionAllowChangeMemoryAndCpuSettings)]
    public class RvmRestrictionAllowChangeMemoryAndCpuSettingsInputParser : DisplayBoolEnumInputParser<AllowBlockStringEnum> { }

    [InputParserType(ElementProperties.RvmRestrictionAllowFileCopy)]
    public class RvmRestrictionAllowFileCopyInputParser : DisplayBoolEnumInputParser<AllowBlockStringEnum> { }

    [InputParserType(ElementProperties.RvmRestrictionOptimizeCpuAndMemory)]
    public class RvmRestrictionOptimizeCpuAndMemoryInputParser : DisplayBoolEnumInputParser<AllowBlockStringEnum> { }

    [InputParserType(ElementProperties.RvmRestrictionAllowVirtualSwitch)]
    public class RvmRestrictionAllowVirtualSwitchInputParser : DisplayBoolEnumInputParser<AllowBlockStringEnum> { }

    [InputParserType(ElementProperties.RvmRestrictionAllowFileDragDrop)]
    public class RvmRestrictionAllowFileDragDropInputParser : DisplayBoolEnumInputParser<AllowBlockStringEnum> { }

    [InputParserType(ElementProperties.RvmRestrictionAllowMultipleInstances)]
    public class RvmRestrictionAllowMultipleInstancesInputParser : DisplayBoolEnumInputParser<AllowBlockStringEnum> { }

    [InputParserType(ElementProperties.RvmRestrictionRequirePasswordChange)]
    public class RvmRestrictionRequirePasswordChangeInputParser : BoolInputParser { }

    /// <summary>
    /// Polling interval and its unit are separate properties; the unit parser maps the display enum
    /// to TimeUnit.
    /// </summary>
    [InputParserType(ElementProperties.RvmRestrictionServerPolling)]
    public class RvmRestrictionServerPollingInputParser : NumericLongInputParser { }

    [InputParserType(ElementProperties.RvmRestrictionServerPollingUnits)]
    public class RvmRestrictionServerPollingUnitsInputParser : DisplayEnumInputParser<TimeUnitTypeStringEnum, TimeUnit> { }

    [InputParserType(ElementProperties.RvmRestrictionCacheLifeTime)]
    public class RvmRestrictionCacheLifeTimeInputParser : NumericIntInputParser { }

    [InputParserType(ElementProperties.RvmRestrictionServerUrl)]
    public class RvmRestrictionServerUrlInputParser : StringInputParser { }

    /// <summary>
    /// The password is read and shown as an ordinary string; this parser applies no masking of its
    /// own.
    /// </summary>
    [InputParserType(ElementProperties.RvmRestrictionPassword)]
    public class RvmRestrictionPasswordInputParser : StringInputParser { }

    [InputParserType(ElementProperties.RvmRestrictionExpirationMsg)]
    public class RvmRestrictionExpirationMsgInputParser : StringInputParser { }

    [InputParserType(ElementProperties.RvmRestrictionShowWarningMsg)]
    public class RvmRestrictionShowWarningMsgInputParser : BoolInputParser { }

    [InputParserType(ElementProperties.RvmRestrictionWarningMsgText)]
    public class RvmRestrictionWarningMsgTextInputParser : StringInputParser { }
    
    /// <summary>
    /// The warning time is a bare int with no unit property of its own.
    /// </summary>
    [InputParserType(ElementProperties.RvmRestrictionWarningMsgTime)]
    public class RvmRestrictionWarningMsgTimeInputParser : NumericIntInputParser { }

    /// <summary>
    /// Version and the two counts are 32-bit ints, while ids above use longs.
    /// </summary>
    [InputParserType(ElementProperties.RvmRestrictionVersion)]
    public class RvmRestrictionVersionInputParser : NumericIntInputParser { }

    [InputParserType(ElementProperties.RvmRestrictionEntitlementCount)]
    public class RvmRestrictionEntitlementCountInputParser : NumericIntInputParser { }

    [InputParserType(ElementProperties.RvmRestrictionInstanceCount)]
    public class RvmRestrictionInstanceCountInputParser : NumericIntInputParser { }
}
