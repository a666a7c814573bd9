/*
 * Declares a parser type for each driver column and tags it with its ElementProperties key through
 * InputParserType. All behavior is inherited: the id is parsed as a long, two dates go through the
 * date base, two flags through the bool base, and the remaining columns as strings.
 */
using System.Windows.Forms;
using Ralsalia.Common.Events;
using Ralsalia.Management.Common.DisplayEnum;
using Ralsalia.Common;
using Management.ClientCommon.Controls;
using Ralsalia.Management.Common;

namespace Management.ClientCommon
{
    #region API

    [InputParserType(ElementProperties.DRIVER_ID)]
    public class DriverIdInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.DRIVER_CLASS_NAME)]
    public class DriverClassNameInputParser : StringInputParser
    {
    }

    /// <summary>
    /// The boot flag goes through BoolInputParser; the enabled flag at the end of the file uses the
    /// same base.
    /// </summary>
    [InputParserType(ElementProperties.DRIVER_BOOT)]
    public class DriverBootInputParser : BoolInputParser
    {
    }

    /// <summary>
    /// The class GUID is parsed as a plain string, so no GUID format is imposed by this class.
    /// </summary>
    [InputParserType(ElementProperties.DRIVER_CLASS_GUID)]
    public class DriverClassGuidInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.DRIVER_INF_NAME)]
    public class DriverInfNameInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.DRIVER_DATE)]
    public class DriverDateInputParser : DateInputParser
    {
    }

    [InputParserType(ElementProperties.DRIVER_IMPORT_DATE)]
    public class DriverImportDateInputParser : DateInputParser
    {
    }

    [InputParserType(ElementProperties.DRIVER_PROVIDER)]
    public class DriverProviderInputParser : StringInputParser
    {
    }

    /// <summary>
    /// The driver version uses StringInputParser, not the ImageVersionInputParser used for image
    /// version columns.
    /// </summary>
    [InputParserType(ElementProperties.DRIVER_VERSION)]
    public class DriverVersionInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.DRIVER_PLATFORMS)]
    public class DriverPlatformsInputParser : StringInputParser
    {
    }

    /// <summary>
    /// The PnP ids column is parsed as one string by the string base; it is not split into separate
    /// ids here.
    /// </summary>
    [InputParserType(ElementProperties.DRIVER_PNPIDS)]
    public class DriverPnPIdsInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.DRIVER_ENABLED)]
    public class DriverEnabledInputParser : BoolInputParser
    {
    }
    #endregion
}
