using System.Windows.Forms;
using Management.ClientCommon.ExtControls;
using Ralsalia.Common.Events;
using Ralsalia.Management.Common.DisplayEnum;
using Ralsalia.Common;
using Management.ClientCommon.Controls;

namespace Management.ClientCommon
{
    #region API

    /// <summary>
    /// Group ids use the int parser, and the name is plain text.
    /// </summary>
    [InputParserType(ElementProperties.GroupIdInputParser)]
    public class GroupIdInputParser : NumericIntInputParser
    {
    }

    [InputParserType(ElementProperties.GroupNameInputParser)]
    public class GroupNameInputParser : StringInputParser
    {
    }

    #endregion
}
