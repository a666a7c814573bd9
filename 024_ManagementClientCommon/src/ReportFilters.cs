/*
 * Declares parser types for report columns and binds each to its ElementProperties key with
 * InputParserType. All parsing is inherited: the id as a long, text columns as strings, creation
 * as a date, and status and type as display enums.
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

    [InputParserType(ElementProperties.REPORT_ID)]
    public class ReportIdInputParser : NumericLongInputParser
    {
    }

    /// <summary>
    /// Despite the generic name NameInputParser, this class is bound to the REPORT_NAME key.
    /// </summary>
    [InputParserType(ElementProperties.REPORT_NAME)]
    public class NameInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.REPORT_DETAILS)]
    public class ReportDetailsInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.REPORT_USER)]
    public class ReportUserInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.REPORT_CREATED)]
    public class ReportCreationInputParser : DateInputParser
    {
    }

    /// <summary>
    /// Status goes through the int-based display enum parser, while type, below, uses the
    /// two-argument form with ReportType.
    /// </summary>
    [InputParserType(ElementProperties.REPORT_STATUS)]
    public class ReportStatusInputParser : DisplayIntEnumInputParser<ReportStatusStringEnum>
    {
    }
    
    [InputParserType(ElementProperties.REPORT_TYPE)]
    public class ReportTypeInputParser : DisplayEnumInputParser<ReportTypeStringEnum, ReportType>
    {
    }

    #endregion
}
