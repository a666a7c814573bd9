/*
 * Maps each EventSeverity member to its own enum name as display text, then checks that every
 * member received an entry.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.Events;

namespace Ralsalia.Management.Common.DisplayEnum
{
    public class EventSeverityStringEnum : DisplayEnum<EventSeverity>
    {
        public EventSeverityStringEnum()
        {
            Add(EventSeverity.Detailed, EventSeverity.Detailed.ToString());
            Add(EventSeverity.Info, EventSeverity.Info.ToString());
            Add(EventSeverity.Warning, EventSeverity.Warning.ToString());
            Add(EventSeverity.Critical, EventSeverity.Critical.ToString());

            // Enum.GetValues counts each declared name. If a fifth severity were added without an
            // Add, 5 would differ from a Values.Count of 4 and construction would throw.
            if (Enum.GetValues(typeof(EventSeverity)).Length != Values.Count)
                throw new ArgumentException("One of EventSeverity enum name was not assigned");
        }
    }
}
