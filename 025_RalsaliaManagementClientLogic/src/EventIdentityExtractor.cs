/*
 * Returns an event's EventId as the identity key, so events are matched by their identifier rather
 * than by reference.
 */
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic
{
    public class EventIdentityExtractor : IIdentityExtractor<EventInfo, EventId>
    {
        public EventId ExtractIdentity(EventInfo element)
        {
            return element.EventId;
        }
    }
}
