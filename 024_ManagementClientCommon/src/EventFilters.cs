/*
 * Declares a parser type for each event column and tags it with its ElementProperties key through
 * InputParserType. All but one inherit their parsing unchanged. The long description parser
 * instead overrides Parse, turning its input into an array of words rather than passing it to the
 * string base.
 */
using System;
using System.Windows.Forms;
using Ralsalia.Common.Events;
using Ralsalia.Management.Common.DisplayEnum;
using Ralsalia.Common;
using Management.ClientCommon.Controls;
using Ralsalia.Management.Common;

namespace Management.ClientCommon
{
    [InputParserType(ElementProperties.EVENT_ID)]
    public class EventIdInputParser : NumericLongInputParser
    {

    }

    /// <summary>
    /// Type and severity use the two-argument display enum parser, with EventType and EventSeverity
    /// as the value types.
    /// </summary>
    [InputParserType(ElementProperties.EVENT_TYPE)]
    public class EventTypeInputParser : DisplayEnumInputParser<EventTypeStringEnum, EventType>
    {
    }

    [InputParserType(ElementProperties.EVENT_SOURCE)]
    public class EventSourceInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.EVENT_SEVERITY)]
    public class EventSeverityInputParser : DisplayEnumInputParser<EventSeverityStringEnum, EventSeverity>
    {
    }

    [InputParserType(ElementProperties.EVENT_LASTDATE)]
    public class EventDateInputParser : DateInputParser
    {
    }

    [InputParserType(ElementProperties.EVENT_COUNTER)]
    public class EventCounterInputParser : NumericIntInputParser
    {
    }

    [InputParserType(ElementProperties.EVENT_STARTDATE)]
    public class EventStartDateInputParser : DateInputParser
    {
    }
        
    [InputParserType(ElementProperties.EVENT_SHORT_DESCRIPTION)]
    public class EventShortDescriptionInputParser : StringInputParser
    {
    }

    [InputParserType(ElementProperties.EVENT_SHORT_DESCRIPTION_CODE)]
    public class EventShortDescriptionCodeInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.EVENT_LONG_DESCRIPTION)]
    public class EventLongDescriptionInputParser : StringInputParser
    {
        /// <summary>
        /// Replaces the inherited string parsing, so the result is a string[] boxed as object
        /// rather than a single string.
        /// </summary>
        public override object Parse(string input)
        {
            // A null input returns null; without this check the call to Split would throw a
            // NullReferenceException.
            if(input == null)
            {
                return null;
            }

            // Separators are tab, newline, space, comma and semicolon. Adjacent separators leave
            // empty entries: "disk, full" gives "disk", "", "full". An empty input gives one empty
            // string, and '\r' is not a separator, so "a\r\nb" gives "a\r", "b".
            return input.Split(new char[] { '\t', '\n', ' ', ',', ';' });
        }
    }

    [InputParserType(ElementProperties.EVENT_CONTAINER_ID)]
    public class EventContainerIdInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.EVENT_CVD_ID)]
    public class EventCvdIdInputParser : NumericLongInputParser
    {
    }

    [InputParserType(ElementProperties.EVENT_ACK)]
    public class EventAckInputParser : BoolInputParser
    {
    }
}
