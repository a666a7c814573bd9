/*
 * Declares parser types for task columns, each bound to its ElementProperties key through
 * InputParserType. Every class inherits its parsing: the id as an int, progress as a long, times
 * as dates, name and status type as byte-based display enums, and the rest as strings.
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

    [InputParserType(ElementProperties.TASK_ID)]
    public class TaskIdInputParser : NumericIntInputParser
    {
    }

    [InputParserType(ElementProperties.TASK_NAME)]
    public class TaskNameInputParser : DisplayByteEnumInputParser<TaskNameStringEnum>
    {
    }

    /// <summary>
    /// Status type is parsed against TaskStatusTypeStringEnum through the byte-based display enum
    /// parser.
    /// </summary>
    [InputParserType(ElementProperties.TASK_STATUS_TYPE)]
    public class TaskStatusTypeInputParser : DisplayByteEnumInputParser<TaskStatusTypeStringEnum>
    {
    }

    /// <summary>
    /// The status column itself is parsed as a plain string, separate from the enum-based status
    /// type above.
    /// </summary>
    [InputParserType(ElementProperties.TASK_STATUS)]
    public class TaskStatusInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.TASK_USER)]
    public class TaskUserInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.TASK_ENTITY)]
    public class TaskEntityInputParser : StringInputParser
    {
    }

    /// <summary>
    /// Progress is parsed through the long base.
    /// </summary>
    [InputParserType(ElementProperties.TASK_PROGRESS)]
    public class TaskProgressInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.TASK_START_TIME)]
    public class TaskStartTimeInputParser : DateInputParser
    {
    }

    [InputParserType(ElementProperties.TASK_END_TIME)]
    public class TaskEndTimeInputParser : DateInputParser
    {
    }

    #endregion
}
