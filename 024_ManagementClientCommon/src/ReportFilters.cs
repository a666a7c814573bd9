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
    /// Report ids are long.
    /// </summary>
    [InputParserType(ElementProperties.ReportIdInputParser)]
    public class ReportIdInputParser : NumericLongInputParser
    {
    }

    /// <summary>
    /// This name parser has no report prefix in its key, so any column bound to NameInputParser
    /// gets text parsing.
    /// </summary>
    [InputParserType(ElementProperties.NameInputParser)]
    public class NameInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.ReportDetailsInputParser)]
    public class ReportDetailsInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.ReportUserInputParser)]
    public class ReportUserInputParser : StringInputParser
    {
    }

    /// <summary>
    /// The creation time is read as a date.
    /// </summary>
    [InputParserType(ElementProperties.ReportCreationInputParser)]
    public class ReportCreationInputParser : DateInputParser
    {
    }

    /// <summary>
    /// The report status maps to int values.
    /// </summary>
    [InputParserType(ElementProperties.ReportStatusInputParser)]
    public class ReportStatusInputParser : DisplayIntEnumInputParser<ReportStatusStringEnum>
    {
    }
    
    /// <summary>
    /// The report type maps display text to ReportType. The report container type uses the same
    /// pair.
    /// </summary>
    [InputParserType(ElementProperties.ReportTypeInputParser)]
    public class ReportTypeInputParser : DisplayEnumInputParser<ReportTypeStringEnum, ReportType>
    {
    }

    #endregion
}
