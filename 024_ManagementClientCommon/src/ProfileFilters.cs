/*
 * Binds the profile id, name and description keys from ElementProperties to the int parser and the
 * string parser through InputParserType. The classes add no members.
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

    [InputParserType(ElementProperties.PROFILE_ID)]
    public class ProfileIdInputParser : NumericIntInputParser
    {
    }

    [InputParserType(ElementProperties.PROFILE_NAME)]
    public class ProfileNameInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.PROFILE_DESCRIPTION)]
    public class ProfileDescriptionInputParser : StringInputParser
    {
    }

    #endregion
}
