using System;
using Ralsalia.Common.Filter;
using Ralsalia.Common;
using NHibernate.Dialect;
using NHibernate;
using NHibernate.Mapping;
using NHibernate.Criterion;
using Ralsalia.Server.Common.Database.Mapping;
using Ralsalia.Server.Common.Database;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Database.DTO;

namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.EventId)]
    public class EventIdQueryFilter : NumericQueryFilter
    {
        public EventIdQueryFilter()
            : base("id", ElementProperties.EventId)
        {
            this.PageGetter = new EventPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.EventContainerId)]
    public class EventContainerIdQueryFilter : NumericQueryFilter
    {
        public EventContainerIdQueryFilter()
            : base("containerId", ElementProperties.EventContainerId)
        {
            this.PageGetter = new EventPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.EventType)]
    public class EventTypeQueryFilter : NumericQueryFilter
    {
        public EventTypeQueryFilter()
            : base("eventType", ElementProperties.EventType)
        {
            this.PageGetter = new EventPageGetter(this);
        }

        // for byte fields, need to cast to byte, not to Int32
        public override ICriterion ApplyFilter(ISession session, ICriteria criteria, QueryFilterOperator op, object value)
        {
            // value is unboxed, so it must arrive as a boxed byte; a boxed int throws
            // InvalidCastException. The byte is boxed again before it reaches the base filter.
            return base.ApplyFilter(session, criteria, op, (byte)value);
        }
    }

    [QueryFilterType(ElementProperties.EventSource)]
    public class EventSourceQueryFilter : StringQueryFilter
    {
        public EventSourceQueryFilter()
            : base("source", ElementProperties.EventSource)
        {
            this.PageGetter = new EventPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.EventSeverity)]
    public class EventSeverityQueryFilter : NumericQueryFilter
    {
        public EventSeverityQueryFilter()
            : base("severity", ElementProperties.EventSeverity)
        {
            this.PageGetter = new EventPageGetter(this);
        }

        // for byte fields, need to cast to byte, not to Int32
        public override ICriterion ApplyFilter(ISession session, ICriteria criteria, QueryFilterOperator op, object value)
        {
            // Same rule as the event type filter: the incoming value must already be a boxed byte.
            return base.ApplyFilter(session, criteria, op, (byte)value);
        }
    }

    [QueryFilterType(ElementProperties.EventTime)]
    public class EventTimeQueryFilter : DateTimeQueryFilter
    {
        public EventTimeQueryFilter()
            : base("lastTime", ElementProperties.EventTime)
        {
            this.PageGetter = new EventPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.EventCounter)]
    public class EventCounterQueryFilter : NumericQueryFilter
    {
        public EventCounterQueryFilter()
            : base("counter", ElementProperties.EventCounter)
        {
            this.PageGetter = new EventPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.EventStartTime)]
    public class EventStartTimeQueryFilter : DateTimeQueryFilter
    {
        public EventStartTimeQueryFilter()
            : base("startTime", ElementProperties.EventStartTime)
        {
            this.PageGetter = new EventPageGetter(this);
        }
    }

    /// <summary>
    /// Filters on the text of the related short description; the Code filter below uses its id.
    /// </summary>
    [QueryFilterType(ElementProperties.EventShortDescription)]
    public class EventShortDescriptionQueryFilter : StringQueryFilter
    {
        public EventShortDescriptionQueryFilter()
            : base("shortDescription.value", ElementProperties.EventShortDescription)
        {
            this.PageGetter = new EventPageGetter(this);
        }
    }

    // filter on event short description code field
    [QueryFilterType(ElementProperties.EventShortDescriptionCode)]
    public class EventShortDescriptionCodeQueryFilter : NumericQueryFilter
    {
        public EventShortDescriptionCodeQueryFilter()
            : base("shortDescription.id", ElementProperties.EventShortDescriptionCode)
        {
            this.PageGetter = new EventPageGetter(this);
        }
    }

    // filter on cvd ID
    [QueryFilterType(ElementProperties.EventCvdId)]
    public class EventCvdIdQueryFilter : NumericQueryFilter
    {
        public EventCvdIdQueryFilter()
            : base("cvdId", ElementProperties.EventCvdId)
        {
            this.PageGetter = new EventPageGetter(this);
        }
    }

    /// <summary>
    /// One displayed property searched across the description text and its parameter string. The
    /// fourth field name is passed as an empty string.
    /// </summary>
    [QueryFilterType(ElementProperties.EventLongDescription)]
    public class EventLongDescriptionQueryFilter : ThreeFieldsQueryFilter
    {
        public EventLongDescriptionQueryFilter()
            : base("id", "longDescription.value",
            "longDescriptionParams", "", ElementProperties.EventLongDescription)
        {
            this.PageGetter = new EventLongDescriptionPageGetter(this);
        }

        // implement the 'contains all' operator
        public override ICriterion ApplyFilterInternal(ISession session, ICriteria criteria, QueryFilterOperator op, object value)
        {
            // An unsupported operator throws here instead of returning null the way the other
            // composite filters do.
            if (!this.SupportedActions.Contains(op))
            {
                throw new ApplicationException(String.Format("Operand '{0}' not supported by this filter", op.DisplayStringValue));
            }

            // Only a string array is accepted; a single string is rejected too.
            if (!(value is string[]))
            {
                throw new ApplicationException("long description filter value should be an array of strings");
            }

            string[] strings = value as string[];

            switch (op.EnumValue)
            {
                case QueryFilterOperator.Codes.LikeAll:
                    // Example: {"disk", "full"} gives (value like %disk% or params like %disk%)
                    // and (value like %full% or params like %full%), so each term may match either
                    // field. An empty array leaves the conjunction empty, which NHibernate renders
                    // as 1=1 and so matches every event. A null element concatenates to %% and
                    // matches any non-null text. % and _ inside a term keep their wildcard
                    // meaning.
                    Conjunction conj = Restrictions.Conjunction();

                    // for every substring, need to search in both fields
                    foreach(string s in strings)
                        conj.Add(Restrictions.Or(Restrictions.Like("longDescription.value", "%" + s + "%"),
                            Restrictions.Like("longDescriptionParams", "%" + s + "%")));
                    return conj;

                // Supported operators other than LikeAll return null.
                default:
                    return null;
            }
        }
    }

    // filter on event long description code field
    [QueryFilterType(ElementProperties.EventLongDescriptionCode)]
    public class EventLongDescriptionCodeQueryFilter : NumericQueryFilter
    {
        public EventLongDescriptionCodeQueryFilter()
            : base("longDescription.id", ElementProperties.EventLongDescriptionCode)
        {
            this.PageGetter = new EventPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.EventAck)]
    public class EventAckQueryFilter : BoolQueryFilter
    {
        public EventAckQueryFilter()
            : base("ack", ElementProperties.EventAck)
        {
            this.PageGetter = new EventPageGetter(this);
        }
    }
}
