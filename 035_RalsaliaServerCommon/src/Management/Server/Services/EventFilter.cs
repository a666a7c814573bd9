using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.Events;
using Ralsalia.Server.Common.Entities;

namespace Ralsalia.Server.Common.Management.Server.Services
{
    /// <summary>
    /// Selects the events an alarm handles: events of one type (the devices', the servers') whose
    /// major code is one of the given ones.
    /// </summary>
    public class EventFilter
    {
        public EventFilter(EventType eventType, params long[] majorCodes)
        {
            EventType = eventType;
            MajorCodes = majorCodes;
        }

        public EventType EventType { get; private set; }

        public IList<long> MajorCodes { get; private set; }

        public bool Matches(Event e)
        {
            return e.EventType == (byte)EventType && e.ShortDescription != null && MajorCodes.Contains(e.ShortDescription.Id);
        }
    }
}
