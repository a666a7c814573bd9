/*
 * Maps event element property codes to criteria filters over the event entity. Each class carries
 * a QueryFilterType code, hands a property path to a numeric, string, bool, date-time or
 * three-field base filter, and builds a page getter around itself. That page getter is
 * EventPageGetter for every filter except the long-description filter. The byte-typed type and
 * severity filters re-box their value before the base sees it. The long-description filter builds
 * its own Contains criterion across the description text and its parameters.
 */
using System;
using Ralsalia.Common.Filter;
using Ralsalia.Common;
using NHibernate.Dialect;
using NHibernate;
using NHibernate.Mapping;
using NHibernate.Criterion;
using Ralsalia.Server.Common.Database;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.EVENT_ID)]
    public class EventIdQueryFilter : NumericQueryFilter
    {
        public EventIdQueryFilter()
            : base("id", ElementProperties.EVENT_ID)
        {
            this.PageGetter = new EventPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.EVENT_CONTAINER_ID)]
    public class EventContainerIdQueryFilter : NumericQueryFilter
    {
        public EventContainerIdQueryFilter()
            : base("containerId", ElementProperties.EVENT_CONTAINER_ID)
        {
            this.PageGetter = new EventPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.EVENT_TYPE)]
    public class EventTypeQueryFilter : NumericQueryFilter
    {
        public EventTypeQueryFilter()
            : base("eventType", ElementProperties.EVENT_TYPE)
        {
            this.PageGetter = new EventPageGetter(this);
        }

        // for byte fields, need to cast to byte, not to Int32
        public override ICriterion ApplyFilter(ISession session, ICriteria criteria, QueryFilterOperator op, object value)
        {
            // (byte)value is an unbox, so the value must already be a boxed byte. A boxed int
            // throws InvalidCastException and null throws NullReferenceException. The byte is
            // boxed again for the base call.
            return base.ApplyFilter(session, criteria, op, (byte)value);
        }
    }

    [QueryFilterType(ElementProperties.EVENT_SOURCE)]
    public class EventSourceQueryFilter : StringQueryFilter
    {
        public EventSourceQueryFilter()
            : base("source", ElementProperties.EVENT_SOURCE)
        {
            this.PageGetter = new EventPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.EVENT_SEVERITY)]
    public class EventSeverityQueryFilter : NumericQueryFilter
    {
        public EventSeverityQueryFilter()
            : base("severity", ElementProperties.EVENT_SEVERITY)
        {
            this.PageGetter = new EventPageGetter(this);
        }

        // for byte fields, need to cast to byte, not to Int32
        public override ICriterion ApplyFilter(ISession session, ICriteria criteria, QueryFilterOperator op, object value)
        {
            // Same unbox-and-rebox as the event type filter, so the severity value must also
            // arrive as a boxed byte.
            return base.ApplyFilter(session, criteria, op, (byte)value);
        }
    }

    [QueryFilterType(ElementProperties.EVENT_LASTDATE)]
    public class EventTimeQueryFilter : DateTimeQueryFilter
    {
        public EventTimeQueryFilter()
            : base("lastTime", ElementProperties.EVENT_LASTDATE)
        {
            this.PageGetter = new EventPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.EVENT_COUNTER)]
    public class EventCounterQueryFilter : NumericQueryFilter
    {
        public EventCounterQueryFilter()
            : base("counter", ElementProperties.EVENT_COUNTER)
        {
            this.PageGetter = new EventPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.EVENT_STARTDATE)]
    public class EventStartTimeQueryFilter : DateTimeQueryFilter
    {
        public EventStartTimeQueryFilter()
            : base("startTime", ElementProperties.EVENT_STARTDATE)
        {
            this.PageGetter = new EventPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.EVENT_SHORT_DESCRIPTION)]
    public class EventShortDescriptionQueryFilter : StringQueryFilter
    {
        /// <summary>
        /// This filter and the code filter below both use the shortDescription property: this one
        /// compares its value text, the other its id.
        /// </summary>
        public EventShortDescriptionQueryFilter()
            : base("shortDescription.value", ElementProperties.EVENT_SHORT_DESCRIPTION)
        {
            this.PageGetter = new EventPageGetter(this);
        }
    }

    // filter on event short description code field
    [QueryFilterType(ElementProperties.EVENT_SHORT_DESCRIPTION_CODE)]
    public class EventShortDescriptionCodeQueryFilter : NumericQueryFilter
    {
        public EventShortDescriptionCodeQueryFilter()
            : base("shortDescription.id", ElementProperties.EVENT_SHORT_DESCRIPTION_CODE)
        {
            this.PageGetter = new EventPageGetter(this);
        }
    }

    // filter on cvd ID
    [QueryFilterType(ElementProperties.EVENT_CVD_ID)]
    public class EventCvdIdQueryFilter : NumericQueryFilter
    {
        public EventCvdIdQueryFilter()
            : base("cvdId", ElementProperties.EVENT_CVD_ID)
        {
            this.PageGetter = new EventPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.EVENT_LONG_DESCRIPTION)]
    public class EventLongDescriptionQueryFilter : ThreeFieldsQueryFilter
    {
        /// <summary>
        /// The fourth field is an empty string here, where the container three-field filters pass
        /// null.
        /// </summary>
        public EventLongDescriptionQueryFilter()
            : base("id", "longDescription.value",
            "longDescriptionParams", "", ElementProperties.EVENT_LONG_DESCRIPTION)
        {
            this.PageGetter = new EventLongDescriptionPageGetter(this);
        }

        // implement the 'contains all' operator
        public override ICriterion ApplyFilterInternal(ISession session, ICriteria criteria, QueryFilterOperator op, object value)
        {
            // The operator is checked before the value type. An unsupported operator is therefore
            // reported even when the value is also of the wrong type.
            if (!this.SupportedActions.Contains(op))
            {
                throw new ApplicationException(String.Format("Operand '{0}' not supported by this filter", op.DisplayStringValue));
            }

            if (!(value is string[]))
            {
                throw new ApplicationException("long description filter value should be an array of strings");
            }

            string[] strings = value as string[];

            switch (op.EnumValue)
            {
                case QueryFilterOperator.Codes.Contains:
                    // Example: the strings disk and full give (value LIKE %disk% OR params LIKE
                    // %disk%) AND (value LIKE %full% OR params LIKE %full%). Every term must
                    // appear in at least one of the two fields. A % or _ inside a term is passed
                    // through unchanged and acts as a LIKE wildcard. An empty array adds no terms.
                    Conjunction conj = Restrictions.Conjunction();

                    // for every substring, need to search in both fields
                    foreach(string s in strings)
                        conj.Add(Restrictions.Or(Restrictions.Like("longDescription.value", "%" + s + "%"),
                            Restrictions.Like("longDescriptionParams", "%" + s + "%")));
                    return conj;

                // Supported operators other than Contains return null.
                default:
                    return null;
            }
        }
    }

    // filter on event long description code field
    [QueryFilterType(ElementProperties.EVENT_LONG_DESCRIPTION_CODE)]
    public class EventLongDescriptionCodeQueryFilter : NumericQueryFilter
    {
        public EventLongDescriptionCodeQueryFilter()
            : base("longDescription.id", ElementProperties.EVENT_LONG_DESCRIPTION_CODE)
        {
            this.PageGetter = new EventPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.EVENT_ACK)]
    public class EventAckQueryFilter : BoolQueryFilter
    {
        public EventAckQueryFilter()
            : base("ack", ElementProperties.EVENT_ACK)
        {
            this.PageGetter = new EventPageGetter(this);
        }
    }
}
