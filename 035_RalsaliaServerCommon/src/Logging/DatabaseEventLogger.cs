using System;
using System.Linq;
using Ralsalia.Common.Events;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Entities;

namespace Ralsalia.Server.Common.Logging
{
    /// <summary>
    /// Records server events in the Event table, where the management console reads them, and
    /// writes them to the log as the basic logger does. A repeat of an event within the
    /// aggregation window raises the stored event's counter instead of adding a row.
    /// </summary>
    public class DatabaseEventLogger : BasicEventLogger, IEventLogger
    {
        public static readonly TimeSpan AggregationWindow = TimeSpan.FromMinutes(10);

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(DatabaseEventLogger));

        private readonly IStorage storage;
        private readonly ICommonStorageOperations commonStorageOperations;

        public DatabaseEventLogger(IStorage storage, ICommonStorageOperations commonStorageOperations, EventSource source, string loggerName)
            : base(source, loggerName)
        {
            this.storage = storage;
            this.commonStorageOperations = commonStorageOperations;
        }

        public EventId ReportAndLogEvent(long? containerId, long? pvdId, int? baseImageId, int? policyId, string exceptionDescription, EventSeverity severity, ServerEventMajorCode majorCode, ServerEventMinorCode minorCode, params string[] longDescriptionParams)
        {
            return Report(containerId, pvdId, baseImageId, policyId, EventType.Server, severity, DateTime.UtcNow, majorCode, minorCode, exceptionDescription, true, longDescriptionParams);
        }

        public EventId ReportAndLogEvent(long? containerId, long? pvdId, int? baseImageId, int? policyId, EventSeverity severity, ServerEventMajorCode majorCode, ServerEventMinorCode minorCode, Exception e, params string[] longDescriptionParams)
        {
            return Report(containerId, pvdId, baseImageId, policyId, EventType.Server, severity, DateTime.UtcNow, majorCode, minorCode, Describe(e), true, longDescriptionParams);
        }

        public EventId ReportAndLogEvent(EventSeverity severity, ServerEventMajorCode majorCode, ServerEventMinorCode minorCode, params string[] longDescriptionParams)
        {
            return Report(null, null, null, null, EventType.Server, severity, DateTime.UtcNow, majorCode, minorCode, null, true, longDescriptionParams);
        }

        public EventId ReportAndLogEvent(StorageException storageException)
        {
            string[] parameters = storageException.Parameters == null ? null
                : storageException.Parameters.Select(p => p == null ? null : p.ToString()).ToArray();
            return Report(null, null, null, null, EventType.Server, EventSeverity.Critical, DateTime.UtcNow,
                storageException.MajorCode, storageException.MinorCode, storageException.ToString(), true, parameters);
        }

        public EventId ReportAndLogEvent(EventSeverity severity, ServerEventMajorCode majorCode, ServerEventMinorCode minorCode, Exception exception, params string[] longDescriptionParams)
        {
            return Report(null, null, null, null, EventType.Server, severity, DateTime.UtcNow, majorCode, minorCode, Describe(exception), true, longDescriptionParams);
        }

        public EventId ReportAndLogEvent(long? containerId, long? pvdId, int? baseImageId, int? policyId, EventSeverity severity, ServerEventMajorCode majorCode, ServerEventMinorCode minorCode, params string[] longDescriptionParams)
        {
            return Report(containerId, pvdId, baseImageId, policyId, EventType.Server, severity, DateTime.UtcNow, majorCode, minorCode, null, true, longDescriptionParams);
        }

        /// <summary>
        /// The CVD name goes first among the description parameters; the message is kept as the
        /// event's details.
        /// </summary>
        public EventId ReportAndLogEvent(long? containerId, long? pvdId, int? baseImageId, int? policyId, string cvdName, EventSeverity severity, string messageStr, ServerEventMajorCode majorCode, ServerEventMinorCode minorCode, params string[] longDescriptionParams)
        {
            string[] parameters = new[] { cvdName }.Concat(longDescriptionParams ?? new string[0]).ToArray();
            return Report(containerId, pvdId, baseImageId, policyId, EventType.Server, severity, DateTime.UtcNow, majorCode, minorCode, messageStr, true, parameters);
        }

        public EventId ReportEvent(long? containerId, long? pvdId, int? baseImageId, int? policyId, EventSeverity eventSeverity, ServerEventMajorCode majorCode, ServerEventMinorCode minorCode, params string[] longDescriptionParams)
        {
            return Report(containerId, pvdId, baseImageId, policyId, EventType.Server, eventSeverity, DateTime.UtcNow, majorCode, minorCode, null, false, longDescriptionParams);
        }

        public EventId ReportEvent(long? containerId, long? pvdId, int? baseImageId, int? policyId, EventType eventType, EventSeverity eventSeverity, DateTime time, ServerEventMajorCode shortDescription, ServerEventMinorCode longDescription, params string[] longDescriptionParams)
        {
            return Report(containerId, pvdId, baseImageId, policyId, eventType, eventSeverity, time, shortDescription, longDescription, null, false, longDescriptionParams);
        }

        public EventId ReportEvent(long? containerId, long? pvdId, int? baseImageId, int? policyId, EventType eventType, EventSeverity eventSeverity, DateTime time, ServerEventMajorCode shortDescription, ServerEventMinorCode longDescription, string exceptionDescription, params string[] longDescriptionParams)
        {
            return Report(containerId, pvdId, baseImageId, policyId, eventType, eventSeverity, time, shortDescription, longDescription, exceptionDescription, false, longDescriptionParams);
        }

        public EventId ReportEvent(EventSeverity eventSeverity, ServerEventMajorCode majorCode, ServerEventMinorCode minorCode, params string[] longDescriptionParams)
        {
            return Report(null, null, null, null, EventType.Server, eventSeverity, DateTime.UtcNow, majorCode, minorCode, null, false, longDescriptionParams);
        }

        public EventId ReportEvent(EventSeverity eventSeverity, ServerEventMajorCode majorCode, ServerEventMinorCode minorCode, Exception e, params string[] longDescriptionParams)
        {
            return Report(null, null, null, null, EventType.Server, eventSeverity, DateTime.UtcNow, majorCode, minorCode, Describe(e), false, longDescriptionParams);
        }

        public EventId ReportEvent(EventSeverity eventSeverity, ServerEventMajorCode majorCode, ServerEventMinorCode minorCode, string details, bool logEventToFile, params string[] longDescriptionParams)
        {
            return Report(null, null, null, null, EventType.Server, eventSeverity, DateTime.UtcNow, majorCode, minorCode, details, logEventToFile, longDescriptionParams);
        }

        private static string Describe(Exception e)
        {
            return e == null ? null : e.ToString();
        }

        /// <summary>
        /// A failure to record the event is logged and gives a null id; it never reaches the
        /// caller, whose own work goes on.
        /// </summary>
        private EventId Report(long? containerId, long? pvdId, int? baseImageId, int? policyId, EventType eventType,
            EventSeverity severity, DateTime time, ServerEventMajorCode majorCode, ServerEventMinorCode minorCode,
            string exceptionDescription, bool logEvent, string[] longDescriptionParams)
        {
            if (logEvent)
            {
                LogEvent(eventType, Source.ToString(), severity, majorCode, minorCode, exceptionDescription, longDescriptionParams);
            }
            try
            {
                var newEvent = new Event(containerId, pvdId, baseImageId, policyId, eventType, Source.ToString(), severity,
                    time.Kind == DateTimeKind.Utc ? time : time.ToUniversalTime(),
                    new ShortDescriptionCode { Id = (long)majorCode }, new LongDescriptionCode { Id = (long)minorCode },
                    exceptionDescription, false, longDescriptionParams);
                Event stored = storage.RunUpdate(session => commonStorageOperations.AddEvent(session, newEvent, AggregationWindow));
                return stored == null ? null : stored.EventId;
            }
            catch (Exception e)
            {
                logger.Error(string.Format("Failed to record event {0}/{1}", majorCode, minorCode), e);
                return null;
            }
        }
    }
}
