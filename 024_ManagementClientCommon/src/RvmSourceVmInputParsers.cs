/*
 * Attaches each RVM source VM property, including its image fields, to an input parser. Every
 * class is empty, so the ElementProperties key in its attribute and its base class define it
 * completely.
 */
using Ralsalia.Common;
using Ralsalia.Common.Resources.DisplayEnums;

namespace Management.ClientCommon
{
    /// <summary>
    /// ID, name, description and URL use the same bases as the RVM_ENTITLEMENT_SOURCE_VM parsers,
    /// so a source VM value parses the same under either key.
    /// </summary>
    [InputParserType(ElementProperties.RVM_SOURCE_VM_ID)]
    public class RvmSourceVmIdInputParser : NumericLongInputParser { }

    [InputParserType(ElementProperties.RVM_SOURCE_VM_GUID)]
    public class RvmSrouceVmGuidInputParser : StringInputParser { }

    [InputParserType(ElementProperties.RVM_SOURCE_VM_NAME)]
    public class RvmSourceVmNameInputParser : StringInputParser { }

    [InputParserType(ElementProperties.RVM_SOURCE_VM_DESCRIPTION)]
    public class RvmSourceVmDescriptionInputParser : StringInputParser { }

    [InputParserType(ElementProperties.RVM_SOURCE_VM_URL)]
    public class RvmSourceVmUrlInputParser : StringInputParser { }

    [InputParserType(ElementProperties.RVM_SOURCE_VM_IMAGE)]
    public class RvmSourceVmImageInputParser : StringInputParser { }

    [InputParserType(ElementProperties.RVM_SOURCE_VM_EULA)]
    public class RvmSourceVmEulaInputParser : StringInputParser { }

    [InputParserType(ElementProperties.RVM_SOURCE_VM_BIOS_ID)]
    public class RvmSourceVmBiosIdInputParser : StringInputParser { }

    /// <summary>
    /// The image ID is the only image field with a numeric base, NumericLongInputParser. Image,
    /// binary encoding, image data and type are all StringInputParser values.
    /// </summary>
    [InputParserType(ElementProperties.RVM_SOURCE_VM_IMAGE_ID)]
    public class RvmSourceVmImageIdInputParser : NumericLongInputParser { }

    [InputParserType(ElementProperties.RVM_SOURCE_VM_IMAGE_BINARY_ENCODING)]
    public class RvmSourceVmImageBinaryEncodingInputParser : StringInputParser { }

    [InputParserType(ElementProperties.RVM_SOURCE_VM_IMAGE_IMAGE_DATA)]
    public class RvmSourceVmImageImageDataInputParser : StringInputParser { }

    [InputParserType(ElementProperties.RVM_SOURCE_VM_IMAGE_TYPE)]
    public class RvmSourceVmImageTypeInputParser : StringInputParser { }

}
