using System;
using System.Collections.Generic;
using Ralsalia.Server.Common.Entities;

namespace Ralsalia.Server.Common.Database
{
    /// <summary>
    /// Two events are the same event, to be counted once, when they report the same thing (type,
    /// source, severity, descriptions and their parameters) for the same device and CVD, and
    /// the newer one starts within the aggregation duration of the older one's window.
    /// </summary>
    public class EventAggregationEqualityComparer : IEqualityComparer<Event>
    {
        private readonly TimeSpan duration;

        public EventAggregationEqualityComparer(TimeSpan duration)
        {
            this.duration = duration;
        }

        public bool Equals(Event x, Event y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x == null || y == null) return false;
            return SameSubject(x, y) &&
                   x.StartTime <= y.LastTime + duration && y.StartTime <= x.LastTime + duration;
        }

        public int GetHashCode(Event e)
        {
            unchecked
            {
                int result = e.EventType;
                result = (result * 397) ^ e.Severity;
                result = (result * 397) ^ (e.Source != null ? e.Source.GetHashCode() : 0);
                result = (result * 397) ^ (e.ContainerId != null ? e.ContainerId.Id.GetHashCode() : 0);
                result = (result * 397) ^ (e.CvdId != null ? e.CvdId.Id.GetHashCode() : 0);
                result = (result * 397) ^ CodeId(e.ShortDescription == null ? (long?) null : e.ShortDescription.Id);
                result = (result * 397) ^ CodeId(e.LongDescription == null ? (long?) null : e.LongDescription.Id);
                return result;
            }
        }

        private static bool SameSubject(Event x, Event y)
        {
            return x.EventType == y.EventType && x.Severity == y.Severity && x.Source == y.Source &&
                   Equals(x.ContainerId, y.ContainerId) && Equals(x.CvdId, y.CvdId) &&
                   (x.ShortDescription == null ? null : (long?) x.ShortDescription.Id) == (y.ShortDescription == null ? null : (long?) y.ShortDescription.Id) &&
                   (x.LongDescription == null ? null : (long?) x.LongDescription.Id) == (y.LongDescription == null ? null : (long?) y.LongDescription.Id) &&
                   x.LongDescriptionParams == y.LongDescriptionParams;
        }

        private static int CodeId(long? id)
        {
            return id.HasValue ? id.Value.GetHashCode() : 0;
        }
    }
}
