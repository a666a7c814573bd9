/*
 * Declares one parser type per assignment column. Each is tagged with InputParserType, which
 * carries an ElementProperties assignment key, and inherits all of its parsing from its base
 * parser. None of the classes adds members, so the base class alone decides how text entered for
 * that column is read: as a number, date, string, bool, image version or display enum. Within this
 * file each key is paired with exactly one class.
 */
using System.Windows.Forms;
using Ralsalia.Common.Events;
using Ralsalia.Management.Common.DisplayEnum;
using Ralsalia.Common;
using Management.ClientCommon.Controls;
using Ralsalia.Management.Common;
using Ralsalia.Common.Resources.DisplayEnums;

namespace Management.ClientCommon
{
    #region API

    [InputParserType(ElementProperties.ASSIGNMENT_ID)]
    public class AssignmentIdInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.ASSIGNMENT_START_TIME)]
    public class AssignmentStartTimeInputParser : DateInputParser
    {
    }

    [InputParserType(ElementProperties.ASSIGNMENT_END_TIME)]
    public class AssignmentEndTimeInputParser : DateInputParser
    {
    }

    [InputParserType(ElementProperties.ASSIGNMENT_USERNAME)]
    public class AssignmentUserNameInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.ASSIGNMENT_BASE_IMAGE_NAME)]
    public class AssignmentBiNameInputParser : StringInputParser
    {
    }

    /// <summary>
    /// The task id uses NumericIntInputParser, the same base as TaskIdInputParser. The assignment
    /// and Cvd ids use NumericLongInputParser, so changing a base here changes which numeric type
    /// the column is parsed as.
    /// </summary>
    [InputParserType(ElementProperties.ASSIGNMENT_TASK_ID)]
    public class AssignmentTaskIdInputParser : NumericIntInputParser
    {
    }

    [InputParserType(ElementProperties.ASSIGNMENT_BASE_IMAGE_VERSION)]
    public class AssignmentBiVersionInputParser : ImageVersionInputParser
    {
    }

    [InputParserType(ElementProperties.ASSIGNMENT_CVD_ID)]
    public class AssignmentCvdIdInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.ASSIGNMENT_CVD_NAME)]
    public class AssignmentCvdNameInputParser : StringInputParser
    {
    }

    /// <summary>
    /// Shares DisplayByteEnumInputParser&lt;TaskNameStringEnum&gt; with TaskNameInputParser, so
    /// both task name columns are parsed against the same display enum.
    /// </summary>
    [InputParserType(ElementProperties.ASSIGNMENT_TASK_NAME)]
    public class AssignmentTaskNameInputParser : DisplayByteEnumInputParser<TaskNameStringEnum>
    {
    }

    /// <summary>
    /// Unlike the other two-argument display enum parsers in these files, the second type argument
    /// here is int rather than an enum type.
    /// </summary>
    [InputParserType(ElementProperties.ASSIGNMENT_STATUS)]
    public class AssignmentStatusInputParser : DisplayEnumInputParser<AssignmentStatusStringEnum, int>
    {
    }

    [InputParserType(ElementProperties.ASSIGNMENT_OBSOLETE)]
    public class AssignmentObsoleteInputParser : BoolInputParser
    {
    }

    [InputParserType(ElementProperties.ASSIGNMENT_HARDWARE_VENDOR)]
    public class AssignmentHardwareVendorInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.ASSIGNMENT_OS)]
    public class AssignmentOsInputParser : DisplayIntEnumInputParser<OSVersionStringEnum>
    {
    }

    [InputParserType(ElementProperties.ASSIGNMENT_TYPE)]
    public class AssignmentTypeInputParser : DisplayIntEnumInputParser<AssignmentTypeStringEnum>
    {
    }

    #endregion
}
