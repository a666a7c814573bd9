/*
 * Declares parser types for report container and report web container columns, each tagged with
 * its ElementProperties key through InputParserType. The classes add no members: ids use the long
 * base, names and details the string base, creation and modification times the date base, and the
 * schedule the int base.
 */
using System.Windows.Forms;
using Ralsalia.Common.Events;
using Ralsalia.Management.Common.DisplayEnum;
using Ralsalia.Common;
using Management.ClientCommon.Controls;
using Ralsalia.Management.Common;
using Ralsalia.Common.SerializedObjects;

namespace Management.ClientCommon
{
    #region API

    /// <summary>
    /// Both the web container id and the container id go through the long base.
    /// </summary>
    [InputParserType(ElementProperties.REPORT_WEBCONTAINER_ID)]
    public class ReportWebContainerIdInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.REPORT_WEBCONTAINER_NAME)]
    public class ReportWebContainerNameInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.REPORT_CONTAINER_ID)]
    public class ReportContainerIdInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.REPORT_CONTAINER_NAME)]
    public class ReportContainerNameInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.REPORT_CONTAINER_CREATED)]
    public class ReportContainerCreationInputParser : DateInputParser
    {
    }

    [InputParserType(ElementProperties.REPORT_CONTAINER_CREATED_BY)]
    public class ReportContainerCreatedByInputParser : StringInputParser
    {
    }

    /// <summary>
    /// Uses the same base, DisplayEnumInputParser&lt;ReportTypeStringEnum, ReportType&gt;, as
    /// ReportTypeInputParser in the report parsers, so container and report type columns are parsed
    /// alike.
    /// </summary>
    [InputParserType(ElementProperties.REPORT_CONTAINER_TYPE)]
    public class ReportContainerTypeInputParser : DisplayEnumInputParser<ReportTypeStringEnum, ReportType>
    {
    }

    [InputParserType(ElementProperties.REPORT_CONTAINER_LAST_MODIFIED)]
    public class ReportContainerLastModifiedInputParser : DateInputParser
    {
    }

    [InputParserType(ElementProperties.REPORT_CONTAINER_DETAILS)]
    public class ReportContainerDetailsInputParser : StringInputParser
    {
    }

    /// <summary>
    /// The schedule column is parsed as an int.
    /// </summary>
    [InputParserType(ElementProperties.REPORT_CONTAINER_SCHEDULE)]
    public class ReportContainerScheduleInputParser : NumericIntInputParser
    {
    }

    #endregion
}
