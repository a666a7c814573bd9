using System.Windows.Forms;
using Management.ClientCommon.ExtControls;
using Ralsalia.Common.Events;
using Ralsalia.Management.Common.DisplayEnum;
using Ralsalia.Common;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Resources.DisplayEnums;
using Ralsalia.Management.Common;

namespace Management.ClientCommon
{
    #region API

    /// <summary>
    /// Task ids are int. The assignment task id uses the same parser.
    /// </summary>
    [InputParserType(ElementProperties.TaskIdInputParser)]
    public class TaskIdInputParser : NumericIntInputParser
    {
    }

    /// <summary>
    /// Task names are display enums mapped to byte values, not free text. The assignment task name
    /// shares this enum.
    /// </summary>
    [InputParserType(ElementProperties.TaskNameInputParser)]
    public class TaskNameInputParser : DisplayByteEnumInputParser<TaskNameStringEnum>
    {
    }

    /// <summary>
    /// The status type uses a byte enum while the status column itself is plain text.
    /// </summary>
    [InputParserType(ElementProperties.TaskStatusTypeInputParser)]
    public class TaskStatusTypeInputParser : DisplayByteEnumInputParser<TaskStatusTypeStringEnum>
    {
    }

    [InputParserType(ElementProperties.TaskStatusInputParser)]
    public class TaskStatusInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.TaskUserInputParser)]
    public class TaskUserInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.TaskEntityInputParser)]
    public class TaskEntityInputParser : StringInputParser
    {
    }

    /// <summary>
    /// Progress is read as long, not through the percentage parser.
    /// </summary>
    [InputParserType(ElementProperties.TaskProgressInputParser)]
    public class TaskProgressInputParser : NumericLongInputParser
    {
    }

    /// <summary>
    /// The start and end columns share the date rules.
    /// </summary>
    [InputParserType(ElementProperties.TaskStartTimeInputParser)]
    public class TaskStartTimeInputParser : DateInputParser
    {
    }

    [InputParserType(ElementProperties.TaskEndTimeInputParser)]
    public class TaskEndTimeInputParser : DateInputParser
    {
    }

    #endregion
}
