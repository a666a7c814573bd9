using System.Windows.Forms;
using Management.ClientCommon.ExtControls;
using Ralsalia.Common.Events;
using Ralsalia.Management.Common.DisplayEnum;
using Ralsalia.Common;
using Management.ClientCommon.Controls;
using Ralsalia.Management.Common;
using Management.ClientCommon.Proxies;
using Ralsalia.Common.SerializedObjects;

namespace Management.ClientCommon
{
    #region API

    /// <summary>
    /// Container ids, both the web and the plain ones, are long.
    /// </summary>
    [InputParserType(ElementProperties.ReportWebContainerIdInputParser)]
    public class ReportWebContainerIdInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.ReportWebContainerNameInputParser)]
    public class ReportWebContainerNameInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.ReportContainerIdInputParser)]
    public class ReportContainerIdInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.ReportContainerNameInputParser)]
    public class ReportContainerNameInputParser : StringInputParser
    {
    }

    /// <summary>
    /// The creation date and the last modified date share the date rules.
    /// </summary>
    [InputParserType(ElementProperties.ReportContainerCreationInputParser)]
    public class ReportContainerCreationInputParser : DateInputParser
    {
    }

    [InputParserType(ElementProperties.ReportContainerCreatedByInputParser)]
    public class ReportContainerCreatedByInputParser : StringInputParser
    {
    }

    /// <summary>
    /// This uses the same enum pair as the report type column, so both filter the same way.
    /// </summary>
    [InputParserType(ElementProperties.ReportContainerTypeInputParser)]
    public class ReportContainerTypeInputParser : DisplayEnumInputParser<ReportTypeStringEnum, ReportType>
    {
    }

    [InputParserType(ElementProperties.ReportContainerLastModifiedInputParser)]
    public class ReportContainerLastModifiedInputParser : DateInputParser
    {
    }

    /// <summary>
    /// The details and the created-by user are plain text.
    /// </summary>
    [InputParserType(ElementProperties.ReportContainerDetailsInputParser)]
    public class ReportContainerDetailsInputParser : StringInputParser
    {
    }

    /// <summary>
    /// The schedule is read as an int, not as a date or a time span.
    /// </summary>
    [InputParserType(ElementProperties.ReportContainerScheduleInputParser)]
    public class ReportContainerScheduleInputParser : NumericIntInputParser
    {
    }

    #endregion
}
