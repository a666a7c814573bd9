/*
 * Declares parser types for the Bi rules detail columns, each tagged with its ElementProperties
 * key through InputParserType. Each class inherits its whole parsing behavior from a numeric,
 * string, date or display enum base.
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

    [InputParserType(ElementProperties.BI_RULES_ID)]
    public class BiRulesDetailsIdInputParser : NumericIntInputParser
    {
    }

    [InputParserType(ElementProperties.BI_RULES_NAME)]
    public class BiRulesDetailsNameInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.BI_RULES_DESCRIPTION)]
    public class BiRulesDetailsDescriptionInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.BI_RULES_DATE)]
    public class BiRulesDetailsDateInputParser : DateInputParser
    {
    }

    /// <summary>
    /// Status is parsed against BiRulesStatusStringEnum through the int-based display enum parser.
    /// </summary>
    [InputParserType(ElementProperties.BI_RULES_STATUS)]
    public class BiRulesDetailsStatusInputParser : DisplayIntEnumInputParser<BiRulesStatusStringEnum>
    {
    }

    #endregion
}
