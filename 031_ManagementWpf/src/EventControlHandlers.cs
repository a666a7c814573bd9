/*
 * Declares the filter handlers for event columns, each binding one ElementProperties code to a
 * base handler by value kind. Ids, counters and the short-description code use integers; two
 * columns use dates; text columns use strings. Type and severity use display enums, and
 * acknowledgement uses a bool. Only the long-description handler adds behaviour. It overrides
 * Value so that a string array is written into its text control as one space-separated line, while
 * reading still goes through the inherited Parse.
 */
namespace Management.Wpf
{
    using System.Text;

    using Ralsalia.Common;
    using Ralsalia.Common.Events;
    using Ralsalia.Common.Resources.DisplayEnums;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.Common.DisplayEnum;

    [ColumnFilterType(ElementProperties.EVENT_ID)]
    public class EventIdControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.EVENT_ID; } }
    }

    /// <summary>
    /// Type and severity both use the two-argument display-enum handler. Each pairs a string
    /// display enum with the event's own EventType or EventSeverity value type.
    /// </summary>
    [ColumnFilterType(ElementProperties.EVENT_TYPE)]
    public class EventTypeControlHandler : DisplayEnumControlHandler<EventTypeStringEnum, EventType>
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.EVENT_TYPE; } }
    }

    [ColumnFilterType(ElementProperties.EVENT_SOURCE)]
    public class EventSourceControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.EVENT_SOURCE; } }
    }

    [ColumnFilterType(ElementProperties.EVENT_SEVERITY)]
    public class EventSeverityControlHandler : DisplayEnumControlHandler<EventSeverityStringEnum, EventSeverity>
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.EVENT_SEVERITY; } }
    }

    [ColumnFilterType(ElementProperties.EVENT_LASTDATE)]
    public class EventDateControlHandler : DateControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.EVENT_LASTDATE; } }
    }

    [ColumnFilterType(ElementProperties.EVENT_COUNTER)]
    public class EventCounterControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.EVENT_COUNTER; } }
    }

    [ColumnFilterType(ElementProperties.EVENT_STARTDATE)]
    public class EventStartDateControlHandler : DateControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.EVENT_STARTDATE; } }
    }

    [ColumnFilterType(ElementProperties.EVENT_SHORT_DESCRIPTION)]
    public class EventShortDescriptionControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.EVENT_SHORT_DESCRIPTION; } }        
    }

    /// <summary>
    /// The numeric code of the short description is filtered as an integer, separately from the
    /// text short description above it, which is filtered as a string.
    /// </summary>
    [ColumnFilterType(ElementProperties.EVENT_SHORT_DESCRIPTION_CODE)]
    public class EventShortDescriptionCodeControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.EVENT_SHORT_DESCRIPTION_CODE; } }
    }

    [ColumnFilterType(ElementProperties.EVENT_LONG_DESCRIPTION)]
    public class EventLongDescriptionControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.EVENT_LONG_DESCRIPTION; } }

        /// <summary>
        /// Reading and writing meet in control.Text. Whatever the setter writes there is exactly
        /// what the getter hands to Parse next time.
        /// </summary>
        public override object Value
        {
            get { return Parse(control.Text); }
            set
            {
                // A value that is not a string array is shown through ToString and skips the
                // joining below.
                string[] values = value as string[];
                if (values == null)
                {
                    control.Text = value.ToString();
                    return;
                }

                // Each element is appended followed by one space, then the result is trimmed. For
                // example, {"disk", "full"} builds "disk full " and ends as "disk full". An empty
                // array yields an empty string, and an empty element leaves a doubled space
                // inside: {"a", "", "b"} gives "a  b".
                StringBuilder builder = new StringBuilder();
                foreach (string str in values)
                {
                    builder.Append(str);
                    builder.Append(" ");
                }

                // Trim removes the last separator and also any leading whitespace of the first
                // element or trailing whitespace of the last.
                control.Text = builder.ToString().Trim();
            }
        }
    }

    [ColumnFilterType(ElementProperties.EVENT_CONTAINER_ID)]
    public class EventContainerIdControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.EVENT_CONTAINER_ID; } }
    }

    [ColumnFilterType(ElementProperties.EVENT_CVD_ID)]
    public class EventCvdIdControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.EVENT_CVD_ID; } }
    }

    [ColumnFilterType(ElementProperties.EVENT_ACK)]
    public class EventAckControlHandler : BoolControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.EVENT_ACK; } }
    }
}
