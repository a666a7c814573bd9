/*
 * Routes service events to the local event log and, for major codes listed in
 * EventCodes.RemoteCodes, also to the server through the agent. Every entry point ends in the
 * five-argument Log. That method writes a LogBook line, checks for shutdown, reports remotely,
 * then writes locally. All errors are swallowed, so logging never throws to callers. Remote
 * reports are asynchronous, and a failed one is handed to SaveUnsentEvent by the callback.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Ralsalia.Common.Events;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Resources;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using static Ralsalia.Desktop.Common.EventCodes;
using static Ralsalia.Desktop.T;

namespace Ralsalia.Desktop.Service
{
    public class ServiceEventLogger : IEventLogger
    {

        #region Constructors

        public ServiceEventLogger()
        {
            // Field initializers, including the local event logger lookup, run before this call.
            EventCodes.Init();
        }

        #endregion

        #region Public members

        public void Log(EventLogEntryType level, MajorCode majorCode, MinorCode minorCode, string message)
        {
            Log(EventType.Clients, level, majorCode, minorCode, message);
        }

        public void LogOperationProgress(EventLogEntryType level, MinorCode minorCode, string message)
        {
            // The major code comes from the current container. Any failure falls back to
            // DESKTOP_SERVICE_GENERAL_ERROR, so the progress message is still logged.
            MajorCode operationMajorCode = SafeGetOperationMajorCode();
            Log(level, operationMajorCode, minorCode, message);
        }

        private MajorCode SafeGetOperationMajorCode()
        {
            try
            {
                return ContainerLore.GetOperationMajorCode(Self.GetContainer());
            }
            catch (Exception ex)
            {
                logger.DebugFormat("Failed in GetOperationMajorCode {0}", ex);
                return MajorCode.DESKTOP_SERVICE_GENERAL_ERROR;
            }
        }

        #endregion

        #region Private members

        private readonly ILogger logger = LogFactory.GetLogger(typeof(ServiceEventLogger));
        private IEventLogger eventLogger = Self.GetLocalEventLogger();

        public void Log(EventType type, EventLogEntryType level, MajorCode majorCode, MinorCode minorCode, string message)
        {
            try
            {
                LogBook.LogMajorInfo("Reporting event:  major [{0} - {1}],  minor [{2} - {3}], message {4}",
                    majorCode, EventCode.GetShortDescription((long)majorCode), minorCode, EventCode.GetLongDescription((long)minorCode), message
                    );
                // A shutdown raises here before either sink is written, and the catch below only
                // records it at debug level.
                Self.GetQuitEvent().CheckQuitEvent();
                if (ShouldLogRemote(majorCode))
                {
                    // Remote reporting comes before the local write inside the same try, so an
                    // exception from it also skips the local event log entry.
                    ReportRemoteEventAsync(type, level, majorCode, minorCode, message);
                }
                eventLogger.Log(level, majorCode, minorCode, message);
            }
            catch (QuitEventException)
            {
                logger.DebugFormat("Event logging was cancelled since service is shutting down");
            }
            catch (Exception ex)
            {
                logger.DebugFormat("Failed in Log {0}", ex);
            }
        }

        private bool ShouldLogRemote(MajorCode majorCode)
        {
            return EventCodes.RemoteCodes.Contains(majorCode);
        }

        [SuppressMessage("Microsoft.Usage", "CA2201:DoNotRaiseReservedExceptionTypes")]
        private EventSeverity ToSeverity(EventLogEntryType level)
        {
            // Error, Warning and Information map to Critical, Warning and Info, and SuccessAudit
            // maps to Detailed. Any other level, such as FailureAudit, falls through to Critical.
            switch (level)
            {
                case EventLogEntryType.Error:
                    return EventSeverity.Critical;
                case EventLogEntryType.Warning:
                    return EventSeverity.Warning;
                case EventLogEntryType.Information:
                    return EventSeverity.Info;
                case EventLogEntryType.SuccessAudit:
                    return EventSeverity.Detailed;
                default:
                    return EventSeverity.Critical;
            }
        }

        private void ReportRemoteEventAsync(EventType type, EventLogEntryType level, MajorCode majorCode, MinorCode minorCode, string message)
        {
            // The SingleEvent is built first so the callback can persist this same object if the
            // send fails.
            var reportedEvent = new SingleEvent((int)type, (int)ToSeverity(level), (long)majorCode, (long)minorCode,
                message, Self.UtcNow());
            Self.GetAgent().
                ReportEvent((EventType)(int)(byte)reportedEvent.TypeCode,
                            (EventSeverity)(int)(byte)reportedEvent.Severity,
                            reportedEvent.ShortDescription,
                            reportedEvent.LongDescription,
                            reportedEvent.ExceptionDescription,
                            reportedEvent.EventDateTime.Subtract(Self.UtcNow()),
                            error => ReportEventCallback(error, reportedEvent)
                );
        }

        private void ReportEventCallback(Ralsalia.Common.ServerError error, SingleEvent reportedEvent)
        {
            // A successful send needs no further work; only failures are saved for later sending.
            if (error.IsSuccess)
            {
                return;
            }
            Self.SaveUnsentEvent(reportedEvent);
        }
        #endregion
    }
}
