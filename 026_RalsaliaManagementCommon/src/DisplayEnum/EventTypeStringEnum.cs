/*
 * Uses each EventType member's own name, taken from Enum.ToString, as its display text instead of
 * a ManagementStrings label.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.Events;

namespace Ralsalia.Management.Common.DisplayEnum
{
    public class EventTypeStringEnum : DisplayEnum<EventType>
    {
        public EventTypeStringEnum()
        {
            Add(EventType.Server, EventType.Server.ToString());
            Add(EventType.Clients, EventType.Clients.ToString());
            Add(EventType.User, EventType.User.ToString());
            Add(EventType.ImageScanned, EventType.ImageScanned.ToString());

            // Throws ArgumentException when the enum's member count differs from the entries
            // registered, so every new EventType needs an Add above.
            if (Enum.GetValues(typeof(EventType)).Length != Values.Count)
                throw new ArgumentException("One of EventType enum name was not assigned");
        }
    }
}
