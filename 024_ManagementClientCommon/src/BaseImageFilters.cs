/*
 * Declares one parser type per base image column, each tagged with its ElementProperties key
 * through InputParserType. The classes add no members, so the choice of base class is the whole
 * definition. That base reads the column as an int or long count, a float size, a string, a date,
 * an image version, or a display enum over an int or bool value.
 */
using System.Windows.Forms;
using Ralsalia.Common;
using Management.ClientCommon.Controls;
using Ralsalia.Management.Common.DisplayEnum;
using Ralsalia.Common.Resources.DisplayEnums;

namespace Management.ClientCommon
{
    #region API

    [InputParserType(ElementProperties.BASE_IMAGE_ID)]
    public class BaseImageIdInputParser : NumericIntInputParser
    {
    }

    [InputParserType(ElementProperties.BASE_IMAGE_NAME)]
    public class BaseImageNameInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.BASE_IMAGE_DESCRIPTION)]
    public class BaseImageDescriptionInputParser : StringInputParser
    {
    }

    /// <summary>
    /// Uses the same ImageVersionInputParser base as the assignment and transaction base image
    /// version columns, so all three accept version text in the same way.
    /// </summary>
    [InputParserType(ElementProperties.BASE_IMAGE_VERSION)]
    public class BaseImageVersionInputParser : ImageVersionInputParser
    {
    }

    [InputParserType(ElementProperties.BASE_IMAGE_CVD_NUMBER)]
    public class BaseImageCvdNumberInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.BASE_IMAGE_PENDING_CVD_NUMBER)]
    public class BaseImagePendingCvdNumberInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.BASE_IMAGE_COMPLIANCE)]
    public class BaseImageComplianceInputParser : NumericIntInputParser
    {
    }

    [InputParserType(ElementProperties.BASE_IMAGE_FILES)]
    public class BaseImageFilesInputParser : NumericLongInputParser
    {
    }

    /// <summary>
    /// Size goes through the float base, while the file count and both Cvd number columns above go
    /// through the long base.
    /// </summary>
    [InputParserType(ElementProperties.BASE_IMAGE_SIZE)]
    public class BaseImageSizeInputParser : NumericFloatInputParser
    {
    }

    [InputParserType(ElementProperties.BASE_IMAGE_MACHINE_NAME)]
    public class BaseImageMachineNameInputParser : StringInputParser
    {
    }

    /// <summary>
    /// Although the class name says OsName, it is bound to the machine OS version key. It uses the
    /// same OSVersionStringEnum display enum as AssignmentOsInputParser.
    /// </summary>
    [InputParserType(ElementProperties.BASE_IMAGE_MACHINE_OS_VERSION)]
    public class BaseImageMachineOsNameInputParser : DisplayIntEnumInputParser<OSVersionStringEnum>
    {
    }
    
    [InputParserType(ElementProperties.BASE_IMAGE_LAYER_TYPE)]
    public class BaseImageLayerTypeInputParser : DisplayIntEnumInputParser<LayerTypeStringEnum>
    {
    }

    /// <summary>
    /// The laptop column is parsed through a display enum over a bool, MachineTypeStringEnum,
    /// rather than through the plain BoolInputParser used elsewhere.
    /// </summary>
    [InputParserType(ElementProperties.BASE_IMAGE_LAPTOP)]
    public class BaseImageLaptopInputParser : DisplayBoolEnumInputParser<MachineTypeStringEnum>
    {
    }

    [InputParserType(ElementProperties.BASE_IMAGE_MACHINE_VENDOR_NAME)]
    public class BaseImageMachineVendorNameInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.BASE_IMAGE_DATE)]
    public class BaseImageDateInputParser : DateInputParser
    {
    }

    [InputParserType(ElementProperties.BASE_IMAGE_OS_LIC_TYPE)]
    public class BaseImageOsLicTypeInputParser : StringInputParser
    {
    }

    /// <summary>
    /// The invisible flag also pairs a bool column with a display enum, InvisibleTypeStringEnum.
    /// </summary>
    [InputParserType(ElementProperties.BASE_IMAGE_INVISIBLE)]
    public class BaseImageInvisibleInputParser : DisplayBoolEnumInputParser<InvisibleTypeStringEnum>
    {
    }
    #endregion
}
