/*
 * Event query settings: a clear-filters flag plus the event type and severity to request.
 */
using Ralsalia.Common.Events;

namespace Management.ClientCommon
{
    public class EventRequest
    {
        public bool ClearFilters { get; set; }
        public EventType Type { get; set; }
        public EventSeverity Severity { get; set; }
    }
}
