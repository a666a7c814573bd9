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
    /// Rule ids are int, and the names and descriptions are plain text.
    /// </summary>
    [InputParserType(ElementProperties.BiRulesDetailsIdInputParser)]
    public class BiRulesDetailsIdInputParser : NumericIntInputParser
    {
    }

    [InputParserType(ElementProperties.BiRulesDetailsNameInputParser)]
    public class BiRulesDetailsNameInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.BiRulesDetailsDescriptionInputParser)]
    public class BiRulesDetailsDescriptionInputParser : StringInputParser
    {
    }

    /// <summary>
    /// The rule date uses the common date parser.
    /// </summary>
    [InputParserType(ElementProperties.BiRulesDetailsDateInputParser)]
    public class BiRulesDetailsDateInputParser : DateInputParser
    {
    }

    /// <summary>
    /// The rule status is matched by display text mapped to int values.
    /// </summary>
    [InputParserType(ElementProperties.BiRulesDetailsStatusInputParser)]
    public class BiRulesDetailsStatusInputParser : DisplayIntEnumInputParser<BiRulesStatusStringEnum>
    {
    }

    #endregion
}
