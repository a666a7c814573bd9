/*
 * Binds each audit event column key in ElementProperties to a parser base through the
 * InputParserType attribute. None of the classes adds members, so all numeric, date and string
 * handling comes from the inherited types.
 */
using System.Windows.Forms;
using Ralsalia.Common.Events;
using Ralsalia.Management.Common.DisplayEnum;
using Ralsalia.Common;
using Management.ClientCommon.Controls;
using Ralsalia.Management.Common;

namespace Management.ClientCommon
{
    [InputParserType(ElementProperties.AUDITEVENT_ID)]
    public class AuditEventIdInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.AUDITEVENT_TIME)]
    public class AuditEventTimeInputParser : DateInputParser
    {
    }

    [InputParserType(ElementProperties.AUDITEVENT_OPERATION)]
    public class AuditEventOperationInputParser : StringInputParser
    {
    }

    /// <summary>
    /// The operation code is parsed through the long base, like the event id, while the operation
    /// name beside it is parsed as a string.
    /// </summary>
    [InputParserType(ElementProperties.AUDITEVENT_OPERATION_CODE)]
    public class  AuditEventOperationCodeInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.AUDITEVENT_DETAILS)]
    public class AuditEventDetailsInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.AUDITEVENT_USERNAME)]
    public class AuditEventUsernameInputParser : StringInputParser
    {
    }
}
