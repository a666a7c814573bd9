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
    /// Profile ids are int, and the names and descriptions are plain text.
    /// </summary>
    [InputParserType(ElementProperties.ProfileIdInputParser)]
    public class ProfileIdInputParser : NumericIntInputParser
    {
    }

    [InputParserType(ElementProperties.ProfileNameInputParser)]
    public class ProfileNameInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.ProfileDescriptionInputParser)]
    public class ProfileDescriptionInputParser : StringInputParser
    {
    }

    #endregion
}
