using System.Windows.Forms;
using Management.ClientCommon.ExtControls;
using Ralsalia.Common.Events;
using Ralsalia.Management.Common.DisplayEnum;
using Ralsalia.Common;
using Management.ClientCommon.Controls;
using Ralsalia.Management.Common;
using Ralsalia.Common.Resources.DisplayEnums;

namespace Management.ClientCommon
{
    #region API

    /// <summary>
    /// Assignment ids are long, while the task id column below is int.
    /// </summary>
    [InputParserType(ElementProperties.AssignmentIdInputParser)]
    public class AssignmentIdInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.AssignmentStartTimeInputParser)]
    public class AssignmentStartTimeInputParser : DateInputParser
    {
    }

    [InputParserType(ElementProperties.AssignmentEndTimeInputParser)]
    public class AssignmentEndTimeInputParser : DateInputParser
    {
    }

    [InputParserType(ElementProperties.AssignmentUserNameInputParser)]
    public class AssignmentUserNameInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.AssignmentBiNameInputParser)]
    public class AssignmentBiNameInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.AssignmentTaskIdInputParser)]
    public class AssignmentTaskIdInputParser : NumericIntInputParser
    {
    }

    /// <summary>
    /// The image version shares the version parser with the transaction and base image lists.
    /// </summary>
    [InputParserType(ElementProperties.AssignmentBiVersionInputParser)]
    public class AssignmentBiVersionInputParser : ImageVersionInputParser
    {
    }

    [InputParserType(ElementProperties.AssignmentCvdIdInputParser)]
    public class AssignmentCvdIdInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.AssignmentCvdNameInputParser)]
    public class AssignmentCvdNameInputParser : StringInputParser
    {
    }

    /// <summary>
    /// The task name uses the same byte display enum as the task list.
    /// </summary>
    [InputParserType(ElementProperties.AssignmentTaskNameInputParser)]
    public class AssignmentTaskNameInputParser : DisplayByteEnumInputParser<TaskNameStringEnum>
    {
    }

    /// <summary>
    /// The status enum is given int directly as its value type, unlike the single-argument int enum
    /// parsers used elsewhere.
    /// </summary>
    [InputParserType(ElementProperties.AssignmentStatusInputParser)]
    public class AssignmentStatusInputParser : DisplayEnumInputParser<AssignmentStatusStringEnum, int>
    {
    }

    /// <summary>
    /// The obsolete flag uses the plain bool parser, not a display-text mapping.
    /// </summary>
    [InputParserType(ElementProperties.AssignmentObsoleteInputParser)]
    public class AssignmentObsoleteInputParser : BoolInputParser
    {
    }

    [InputParserType(ElementProperties.AssignmentHardwareVendorInputParser)]
    public class AssignmentHardwareVendorInputParser : StringInputParser
    {
    }

    /// <summary>
    /// The OS column uses the same display enum as the base image OS name.
    /// </summary>
    [InputParserType(ElementProperties.AssignmentOsInputParser)]
    public class AssignmentOsInputParser : DisplayIntEnumInputParser<OSVersionStringEnum>
    {
    }

    /// <summary>
    /// The assignment type is matched by display text mapped to int values.
    /// </summary>
    [InputParserType(ElementProperties.AssignmentTypeInputParser)]
    public class AssignmentTypeInputParser : DisplayIntEnumInputParser<AssignmentTypeStringEnum>
    {
    }

    #endregion
}
