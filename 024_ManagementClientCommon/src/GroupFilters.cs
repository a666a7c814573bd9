/*
 * Binds the group id and group name keys to the int and string parsers through InputParserType.
 */
using System.Windows.Forms;
using Ralsalia.Common.Events;
using Ralsalia.Management.Common.DisplayEnum;
using Ralsalia.Common;
using Management.ClientCommon.Controls;

namespace Management.ClientCommon
{
    #region API

    [InputParserType(ElementProperties.GROUP_ID)]
    public class GroupIdInputParser : NumericIntInputParser
    {
    }

    [InputParserType(ElementProperties.GROUP_NAME)]
    public class GroupNameInputParser : StringInputParser
    {
    }

    #endregion
}
