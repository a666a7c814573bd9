using System.Windows.Forms;
using Ralsalia.Common;
using Management.ClientCommon.ExtControls;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Proxies;
using Ralsalia.Management.Common.DisplayEnum;
using Ralsalia.Common.Resources.DisplayEnums;

namespace Management.ClientCommon
{
    #region API

    /// <summary>
    /// Base image ids are int while CVD counts are long, so they accept different ranges.
    /// </summary>
    [InputParserType(ElementProperties.BaseImageIdInputParser)]
    public class BaseImageIdInputParser : NumericIntInputParser
    {
    }

    [InputParserType(ElementProperties.BaseImageNameInputParser)]
    public class BaseImageNameInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.BaseImageDescriptionInputParser)]
    public class BaseImageDescriptionInputParser : StringInputParser
    {
    }

    /// <summary>
    /// The version goes through the shared image version parser.
    /// </summary>
    [InputParserType(ElementProperties.BaseImageVersionInputParser)]
    public class BaseImageVersionInputParser : ImageVersionInputParser
    {
    }

    [InputParserType(ElementProperties.BaseImageCvdNumberInputParser)]
    public class BaseImageCvdNumberInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.BaseImagePendingCvdNumberInputParser)]
    public class BaseImagePendingCvdNumberInputParser : NumericLongInputParser
    {
    }

    /// <summary>
    /// Compliance is read as a whole int, not through the percentage parser used for server CPU.
    /// </summary>
    [InputParserType(ElementProperties.BaseImageComplianceInputParser)]
    public class BaseImageComplianceInputParser : NumericIntInputParser
    {
    }

    [InputParserType(ElementProperties.BaseImageFilesInputParser)]
    public class BaseImageFilesInputParser : NumericLongInputParser
    {
    }

    /// <summary>
    /// The size uses float parsing, so decimal values are accepted.
    /// </summary>
    [InputParserType(ElementProperties.BaseImageSizeInputParser)]
    public class BaseImageSizeInputParser : NumericFloatInputParser
    {
    }

    [InputParserType(ElementProperties.BaseImageMachineNameInputParser)]
    public class BaseImageMachineNameInputParser : StringInputParser
    {
    }

    /// <summary>
    /// The OS name is matched by display text mapped to int values. The assignment OS column uses
    /// the same enum.
    /// </summary>
    [InputParserType(ElementProperties.BaseImageMachineOsNameInputParser)]
    public class BaseImageMachineOsNameInputParser : DisplayIntEnumInputParser<OSVersionStringEnum>
    {
    }
    
    [InputParserType(ElementProperties.BaseImageLayerTypeInputParser)]
    public class BaseImageLayerTypeInputParser : DisplayIntEnumInputParser<LayerTypeStringEnum>
    {
    }

    /// <summary>
    /// The laptop column maps display text to a bool through its machine type enum.
    /// </summary>
    [InputParserType(ElementProperties.BaseImageLaptopInputParser)]
    public class BaseImageLaptopInputParser : DisplayBoolEnumInputParser<MachineTypeStringEnum>
    {
    }

    [InputParserType(ElementProperties.BaseImageMachineVendorNameInputParser)]
    public class BaseImageMachineVendorNameInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.BaseImageDateInputParser)]
    public class BaseImageDateInputParser : DateInputParser
    {
    }

    /// <summary>
    /// The licence type is plain text, not an enum.
    /// </summary>
    [InputParserType(ElementProperties.BaseImageOsLicTypeInputParser)]
    public class BaseImageOsLicTypeInputParser : StringInputParser
    {
    }

    /// <summary>
    /// The invisible flag also maps display text to bool, through its own enum.
    /// </summary>
    [InputParserType(ElementProperties.BaseImageInvisibleInputParser)]
    public class BaseImageInvisibleInputParser : DisplayBoolEnumInputParser<InvisibleTypeStringEnum>
    {
    }
    #endregion
}
