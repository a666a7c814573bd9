/*
 * Declares the minimal logging contract. Each overload records one event from a severity, a major
 * and a minor code, and formatting arguments. It also takes either an exception object or an
 * exception text, and the last overload adds an explicit event type and source name.
 */
using Ralsalia.Common.Events;

namespace Ralsalia.Server.Common.Logging
{
    public interface IBasicEventLogger
    {
        EventSource Source { get; }

        /// <summary>
        /// The parameters named shortDescription and longDescription carry the major and minor
        /// codes, not text.
        /// </summary>
        void LogEvent(EventSeverity eventSeverity, ServerEventMajorCode shortDescription, ServerEventMinorCode longDescription, System.Exception e, params object[] longDescriptionParams);

        void LogEvent(EventSeverity eventSeverity, ServerEventMajorCode shortDescription, ServerEventMinorCode longDescription, string exceptionDescription, params object[] longDescriptionParams);

        void LogEvent(EventType eventType, string eventSource, EventSeverity eventSeverity, ServerEventMajorCode shortDescription, ServerEventMinorCode longDescription, string exceptionDescription, params object[] longDescriptionParams);
    }
}
