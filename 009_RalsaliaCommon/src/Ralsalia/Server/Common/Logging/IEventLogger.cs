/*
 * Extends the basic logger with reporting overloads that return an EventId for each event, where
 * the inherited LogEvent returns nothing. The variants differ in the context they accept: nullable
 * container, pvd, base image and policy ids; an exception object or only its text; an explicit
 * event type and time; or a flag for file logging. Formatting arguments here are strings, while
 * the inherited LogEvent takes objects.
 */
using System;
using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Database;

namespace Ralsalia.Server.Common.Logging
{
    public interface IEventLogger : IBasicEventLogger
    {
        /// <summary>
        /// The exception text comes before the severity. The matching overload without it starts
        /// with the severity, so the argument order alone selects the overload.
        /// </summary>
        EventId ReportAndLogEvent(long? containerId, long? pvdId, int? baseImageId, int? policyId, string exceptionDescription, EventSeverity severity, ServerEventMajorCode majorCode, ServerEventMinorCode minorCode, params string[] longDescriptionParams);

        EventId ReportAndLogEvent(long? containerId, long? pvdId, int? baseImageId, int? policyId, EventSeverity severity, ServerEventMajorCode majorCode, ServerEventMinorCode minorCode, Exception e, params string[] longDescriptionParams);

        EventId ReportAndLogEvent(EventSeverity severity, ServerEventMajorCode majorCode, ServerEventMinorCode minorCode, params string[] longDescriptionParams);

        /// <summary>
        /// The only input is the StorageException; this signature takes no separate severity, codes
        /// or context ids.
        /// </summary>
        EventId ReportAndLogEvent(StorageException storageException);

        EventId ReportAndLogEvent(EventSeverity severity, ServerEventMajorCode majorCode, ServerEventMinorCode minorCode, Exception exception, params string[] longDescriptionParams);

        EventId ReportAndLogEvent(long? containerId, long? pvdId, int? baseImageId, int? policyId, EventSeverity severity, ServerEventMajorCode majorCode, ServerEventMinorCode minorCode, params string[] longDescriptionParams);

        /// <summary>
        /// Adds a cvdName and a messageStr to the codes, with messageStr placed between the
        /// severity and the major code.
        /// </summary>
        EventId ReportAndLogEvent(long? containerId, long? pvdId, int? baseImageId, int? policyId, string cvdName, EventSeverity severity, string messageStr, ServerEventMajorCode majorCode, ServerEventMinorCode minorCode, params string[] longDescriptionParams);

        EventId ReportEvent(long? containerId, long? pvdId, int? baseImageId, int? policyId, EventSeverity eventSeverity, ServerEventMajorCode majorCode, ServerEventMinorCode minorCode, params string[] longDescriptionParams);

        /// <summary>
        /// The caller supplies the event type and time explicitly, and shortDescription and
        /// longDescription again hold the major and minor codes.
        /// </summary>
        EventId ReportEvent(long? containerId, long? pvdId, int? baseImageId, int? policyId, EventType eventType, EventSeverity eventSeverity, DateTime time, ServerEventMajorCode shortDescription, ServerEventMinorCode longDescription, params string[] longDescriptionParams);

        EventId ReportEvent(long? containerId, long? pvdId, int? baseImageId, int? policyId, EventType eventType, EventSeverity eventSeverity, DateTime time, ServerEventMajorCode shortDescription, ServerEventMinorCode longDescription, string exceptionDescription, params string[] longDescriptionParams);

        EventId ReportEvent(EventSeverity eventSeverity, ServerEventMajorCode majorCode, ServerEventMinorCode minorCode, params string[] longDescriptionParams);

        EventId ReportEvent(EventSeverity eventSeverity, ServerEventMajorCode majorCode, ServerEventMinorCode minorCode, Exception e, params string[] longDescriptionParams);

        /// <summary>
        /// Because details and logEventToFile come before the params array, a call reaches this
        /// overload only when it passes a bool in fifth position. A call with only strings after
        /// the codes binds to the plain ReportEvent overload instead.
        /// </summary>
        EventId ReportEvent(EventSeverity eventSeverity, ServerEventMajorCode majorCode, ServerEventMinorCode minorCode, string details, bool logEventToFile, params string[] longDescriptionParams);
    }
}
