namespace Management.Wpf
{
    using System.Text;

    using Ralsalia.Common;
    using Ralsalia.Common.Events;
    using Ralsalia.Common.Resources.DisplayEnums;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.Common.DisplayEnum;

    /// <summary>
    /// Event columns follow the same pattern. Identifiers, counters and description codes use the
    /// whole-number editor.
    /// </summary>
    [ColumnFilterType(ElementProperties.EventId)]
    public class EventIdControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.EventId; } }
    }

    /// <summary>
    /// Event types are chosen from EventTypeStringEnum, and the chosen entry stands for an
    /// EventType value.
    /// </summary>
    [ColumnFilterType(ElementProperties.EventType)]
    public class EventTypeControlHandler : DisplayEnumControlHandler<EventTypeStringEnum, EventType>
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.EventType; } }
    }

    [ColumnFilterType(ElementProperties.EventSource)]
    public class EventSourceControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.EventSource; } }
    }

    /// <summary>
    /// Severity is picked from a list rather than typed in, so only the members of
    /// EventSeverityStringEnum can be chosen.
    /// </summary>
    [ColumnFilterType(ElementProperties.EventSeverity)]
    public class EventSeverityControlHandler : DisplayEnumControlHandler<EventSeverityStringEnum, EventSeverity>
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.EventSeverity; } }
    }

    [ColumnFilterType(ElementProperties.EventDate)]
    public class EventDateControlHandler : DateControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.EventDate; } }
    }

    [ColumnFilterType(ElementProperties.EventCounter)]
    public class EventCounterControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.EventCounter; } }
    }

    [ColumnFilterType(ElementProperties.EventStartDate)]
    public class EventStartDateControlHandler : DateControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.EventStartDate; } }
    }

    [ColumnFilterType(ElementProperties.EventShortDescription)]
    public class EventShortDescriptionControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.EventShortDescription; } }        
    }

    [ColumnFilterType(ElementProperties.EventShortDescriptionCode)]
    public class EventShortDescriptionCodeControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.EventShortDescriptionCode; } }
    }

    [ColumnFilterType(ElementProperties.EventLongDescription)]
    public class EventLongDescriptionControlHandler : StringControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.EventLongDescription; } }

        /// <summary>
        /// The getter parses the box text as it stands. The setter also accepts a string array,
        /// which arrives as separate words.
        /// </summary>
        public override object Value
        {
            get { return Parse(control.Text); }
            set
            {
                // A value that is not a string array is shown through ToString. A null value here
                // throws before any text is set.
                string[] values = value as string[];
                if (values == null)
                {
                    control.Text = value.ToString();
                    return;
                }

                // The words are joined with single spaces. For example, {"disk", "full"} becomes
                // "disk full ", and the trailing space is trimmed afterwards.
                StringBuilder builder = new StringBuilder();
                foreach (string str in values)
                {
                    builder.Append(str);
                    builder.Append(" ");
                }

                // Trim removes the trailing separator. It also removes any leading or trailing
                // whitespace inside the first or last word.
                control.Text = builder.ToString().Trim();
            }
        }
    }

    [ColumnFilterType(ElementProperties.EventContainerId)]
    public class EventContainerIdControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.EventContainerId; } }
    }

    [ColumnFilterType(ElementProperties.EventCvdId)]
    public class EventCvdIdControlHandler : NumericIntControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.EventCvdId; } }
    }

    [ColumnFilterType(ElementProperties.EventAck)]
    public class EventAckControlHandler : BoolControlHandler
    {
        protected override ElementProperties FieldCode { get { return ElementProperties.EventAck; } }
    }
}
