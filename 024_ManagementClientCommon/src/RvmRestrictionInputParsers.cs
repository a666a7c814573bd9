/*
 * Defines the input parsers for each RVM restriction property: identity, validity dates, device
 * and file permissions, server polling, password, messages and counts. Each class is empty and
 * only pairs an ElementProperties key with a base parser, so all parsing behavior lives in those
 * bases. The instance parsers repeat many of these settings with identical bases, and the two
 * files agree setting by setting.
 */
using Ralsalia.Common;
using Ralsalia.Common.Resources.DisplayEnums;
using Ralsalia.Management.Common.DisplayEnum;
using Ralsalia.Common.SerializedObjects;

namespace Management.ClientCommon
{
    [InputParserType(ElementProperties.RVM_RESTRICTION_ID)]
    public class RvmRestrictionIdInputParser : NumericLongInputParser { }

    [InputParserType(ElementProperties.RVM_RESTRICTION_GUID)]
    public class RvmRestrictionGuidInputParser : StringInputParser { }

    [InputParserType(ElementProperties.RVM_RESTRICTION_NAME)]
    public class RvmRestrictionNameInputParser : StringInputParser { }

    [InputParserType(ElementProperties.RVM_RESTRICTION_DESCRIPTION)]
    public class RvmRestrictionDescriptionInputParser : StringInputParser { }

    /// <summary>
    /// Expiration and activation dates both use DateInputParser, matching the
    /// RVM_INSTANCE_RESTRICTION date parsers.
    /// </summary>
    [InputParserType(ElementProperties.RVM_RESTRICTION_EXPIRATION_DATE)]
    public class RvmRestrictionExpriationDateInputParser : DateInputParser { }

    [InputParserType(ElementProperties.RVM_RESTRICTION_ACTIVATION_DATE)]
    public class RvmRestrictionActivationDateInputParser : DateInputParser { }

    /// <summary>
    /// USB ports and connection type both go through DisplayIntEnumInputParser, each with its own
    /// enum type as the generic argument.
    /// </summary>
    [InputParserType(ElementProperties.RVM_RESTRICTION_USB_PORTS)]
    public class RvmRestrictionUsbPortsInputParser : DisplayIntEnumInputParser<UsbPortsStringEnum> { }

    [InputParserType(ElementProperties.RVM_RESTRICTION_CONNECTION_TYPE)]
    public class RvmRestrictionConnectionTypeInputParser : DisplayIntEnumInputParser<ConnectionTypeStringEnum> { }

    /// <summary>
    /// Every allow/block permission from here through multiple instances, including optimize CPU
    /// and memory and virtual switch, uses DisplayBoolEnumInputParser with AllowBlockStringEnum; a
    /// new setting of that kind fits the same pairing.
    /// </summary>
    [InputParserType(ElementProperties.RVM_RESTRICTION_ALLOW_SHERD_FOLDERS_SETTINGS)]
    public class RvmRestrictionAllowSharedFoldersSettingInputParser : DisplayBoolEnumInputParser<AllowBlockStringEnum> { }

    [InputParserType(ElementProperties.RVM_RESTRICTION_ALLOW_CHANGE_MEMORY_AND_CPU_SETTINGS)]
    public class RvmRestrictionAllowChangeMemoryAndCpuSettingsInputParser : DisplayBoolEnumInputParser<AllowBlockStringEnum> { }

    [InputParserType(ElementProperties.RVM_RESTRICTION_ALLOW_FILE_COPY_OPERATIONS)]
    public class RvmRestrictionAllowFileCopyInputParser : DisplayBoolEnumInputParser<AllowBlockStringEnum> { }

    [InputParserType(ElementProperties.RVM_RESTRICTION_OPTIMIZE_CPU_AND_MEMORY)]
    public class RvmRestrictionOptimizeCpuAndMemoryInputParser : DisplayBoolEnumInputParser<AllowBlockStringEnum> { }

    [InputParserType(ElementProperties.RVM_RESTRICTION_ALLOW_VIRTUAL_SWITCH)]
    public class RvmRestrictionAllowVirtualSwitchInputParser : DisplayBoolEnumInputParser<AllowBlockStringEnum> { }

    [InputParserType(ElementProperties.RVM_RESTRICTION_ALLOW_FILE_DRAG_DROP_OPERATIONS)]
    public class RvmRestrictionAllowFileDragDropInputParser : DisplayBoolEnumInputParser<AllowBlockStringEnum> { }

    [InputParserType(ElementProperties.RVM_RESTRICTION_ALLOW_MULTIPLE_INSTANCES)]
    public class RvmRestrictionAllowMultipleInstancesInputParser : DisplayBoolEnumInputParser<AllowBlockStringEnum> { }

    /// <summary>
    /// Require password change is a plain BoolInputParser flag rather than an allow/block display
    /// enum.
    /// </summary>
    [InputParserType(ElementProperties.RVM_RESTRICTION_REQUIRE_PASSWORD_CHANGE)]
    public class RvmRestrictionRequirePasswordChangeInputParser : BoolInputParser { }

    /// <summary>
    /// The polling amount is a NumericLongInputParser value, and its unit sits under a separate
    /// key. The units parser takes TimeUnitTypeStringEnum and TimeUnit as its two type arguments.
    /// </summary>
    [InputParserType(ElementProperties.RVM_RESTRICTION_SERVER_POLLING)]
    public class RvmRestrictionServerPollingInputParser : NumericLongInputParser { }

    [InputParserType(ElementProperties.RVM_RESTRICTION_SERVER_POLLING_UNITS)]
    public class RvmRestrictionServerPollingUnitsInputParser : DisplayEnumInputParser<TimeUnitTypeStringEnum, TimeUnit> { }

    /// <summary>
    /// Cache lifetime derives from NumericIntInputParser and has no units key of its own.
    /// </summary>
    [InputParserType(ElementProperties.RVM_RESTRICTION_CACHE_LIFETIME)]
    public class RvmRestrictionCacheLifeTimeInputParser : NumericIntInputParser { }

    [InputParserType(ElementProperties.RVM_RESTRICTION_SERVER_URL)]
    public class RvmRestrictionServerUrlInputParser : StringInputParser { }

    /// <summary>
    /// The restriction password uses StringInputParser, the same base as the ordinary text
    /// properties.
    /// </summary>
    [InputParserType(ElementProperties.RVM_RESTRICTION_RESTRICTION_PASSWORD)]
    public class RvmRestrictionPasswordInputParser : StringInputParser { }

    [InputParserType(ElementProperties.RVM_RESTRICTION_EXPIRATION_MESSAGE)]
    public class RvmRestrictionExpirationMsgInputParser : StringInputParser { }

    /// <summary>
    /// The warning message is spread over three keys: a BoolInputParser switch, a StringInputParser
    /// text, and a NumericIntInputParser time.
    /// </summary>
    [InputParserType(ElementProperties.RVM_RESTRICTION_SHOW_WARNING_MESSAGE)]
    public class RvmRestrictionShowWarningMsgInputParser : BoolInputParser { }

    [InputParserType(ElementProperties.RVM_RESTRICTION_WARNING_MESSAGE_TEXT)]
    public class RvmRestrictionWarningMsgTextInputParser : StringInputParser { }
    
    [InputParserType(ElementProperties.RVM_RESTRICTION_WARNING_MESSAGE_TIME)]
    public class RvmRestrictionWarningMsgTimeInputParser : NumericIntInputParser { }

    /// <summary>
    /// Version and the two counts are NumericIntInputParser values;
    /// RvmRestrictionInstanceCountInputParser serves the RVM_RESTRICTION_NUM_VMS key.
    /// </summary>
    [InputParserType(ElementProperties.RVM_RESTRICTION_VERSION)]
    public class RvmRestrictionVersionInputParser : NumericIntInputParser { }

    [InputParserType(ElementProperties.RVM_RESTRICTION_ENTITLEMENT_COUNT)]
    public class RvmRestrictionEntitlementCountInputParser : NumericIntInputParser { }

    [InputParserType(ElementProperties.RVM_RESTRICTION_NUM_VMS)]
    public class RvmRestrictionInstanceCountInputParser : NumericIntInputParser { }
}
