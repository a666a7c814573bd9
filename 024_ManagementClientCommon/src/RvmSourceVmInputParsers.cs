using Ralsalia.Common;
using Ralsalia.Common.Resources.DisplayEnums;

namespace Management.ClientCommon
{
    /// <summary>
    /// The source machine id is a long, matching the entitlement's source machine id.
    /// </summary>
    [InputParserType(ElementProperties.RvmSourceVmId)]
    public class RvmSourceVmIdInputParser : NumericLongInputParser { }

    /// <summary>
    /// This misspelling must match its ElementProperties member.
    /// </summary>
    [InputParserType(ElementProperties.RvmSrouceVmGuid)]
    public class RvmSrouceVmGuidInputParser : StringInputParser { }

    [InputParserType(ElementProperties.RvmSourceVmName)]
    public class RvmSourceVmNameInputParser : StringInputParser { }

    [InputParserType(ElementProperties.RvmSourceVmDescription)]
    public class RvmSourceVmDescriptionInputParser : StringInputParser { }

    [InputParserType(ElementProperties.RvmSourceVmUrl)]
    public class RvmSourceVmUrlInputParser : StringInputParser { }

    [InputParserType(ElementProperties.RvmSourceVmImage)]
    public class RvmSourceVmImageInputParser : StringInputParser { }

    [InputParserType(ElementProperties.RvmSourceVmEula)]
    public class RvmSourceVmEulaInputParser : StringInputParser { }

    [InputParserType(ElementProperties.RvmSourceVmBiosId)]
    public class RvmSourceVmBiosIdInputParser : StringInputParser { }

    /// <summary>
    /// The image id is numeric, while the image's encoding, data and type stay strings.
    /// </summary>
    [InputParserType(ElementProperties.RvmSourceVmImageId)]
    public class RvmSourceVmImageIdInputParser : NumericLongInputParser { }

    [InputParserType(ElementProperties.RvmSourceVmImageBinaryEncoding)]
    public class RvmSourceVmImageBinaryEncodingInputParser : StringInputParser { }

    /// <summary>
    /// Image data is carried as a string, with its encoding held in the sibling property.
    /// </summary>
    [InputParserType(ElementProperties.RvmSourceVmImageImageData)]
    public class RvmSourceVmImageImageDataInputParser : StringInputParser { }

    [InputParserType(ElementProperties.RvmSourceVmImageType)]
    public class RvmSourceVmImageTypeInputParser : StringInputParser { }

}
