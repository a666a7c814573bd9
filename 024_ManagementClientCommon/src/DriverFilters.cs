using System.Windows.Forms;
using Management.ClientCommon.ExtControls;
using Ralsalia.Common.Events;
using Ralsalia.Management.Common.DisplayEnum;
using Ralsalia.Common;
using Management.ClientCommon.Controls;
using Ralsalia.Management.Common;

namespace Management.ClientCommon
{
    #region API

    /// <summary>
    /// Driver ids are long.
    /// </summary>
    [InputParserType(ElementProperties.DriverIdInputParser)]
    public class DriverIdInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.DriverClassNameInputParser)]
    public class DriverClassNameInputParser : StringInputParser
    {
    }

    /// <summary>
    /// The boot and enabled flags both use the shared bool parser.
    /// </summary>
    [InputParserType(ElementProperties.DriverBootInputParser)]
    public class DriverBootInputParser : BoolInputParser
    {
    }

    /// <summary>
    /// The class GUID is matched as text and is not parsed into a Guid.
    /// </summary>
    [InputParserType(ElementProperties.DriverClassGuidInputParser)]
    public class DriverClassGuidInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.DriverInfNameInputParser)]
    public class DriverInfNameInputParser : StringInputParser
    {
    }

    /// <summary>
    /// The driver date and the import date share the date rules.
    /// </summary>
    [InputParserType(ElementProperties.DriverDateInputParser)]
    public class DriverDateInputParser : DateInputParser
    {
    }

    [InputParserType(ElementProperties.DriverImportDateInputParser)]
    public class DriverImportDateInputParser : DateInputParser
    {
    }

    [InputParserType(ElementProperties.DriverProviderInputParser)]
    public class DriverProviderInputParser : StringInputParser
    {
    }

    /// <summary>
    /// The version is text, not the image version parser.
    /// </summary>
    [InputParserType(ElementProperties.DriverVersionInputParser)]
    public class DriverVersionInputParser : StringInputParser
    {
    }

    /// <summary>
    /// Platforms and PnP ids are single text values. Unlike the event long description, they are
    /// not split into words.
    /// </summary>
    [InputParserType(ElementProperties.DriverPlatformsInputParser)]
    public class DriverPlatformsInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.DriverPnPIdsInputParser)]
    public class DriverPnPIdsInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.DriverEnabledInputParser)]
    public class DriverEnabledInputParser : BoolInputParser
    {
    }
    #endregion
}
