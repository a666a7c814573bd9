using System;
using System.Diagnostics;
using Ralsalia.Common.Events;
using Ralsalia.Common.Logger;

namespace Ralsalia.Desktop.Common
{
    /// <summary>
    /// Writes events to this machine's Application event log. Never throws: a failed write is only
    /// logged.
    /// </summary>
    public class LocalEventLogger : IEventLogger
    {
        public const string EventSource = "Mirage Desktop Service";

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(LocalEventLogger));

        public void Log(EventType type, EventLogEntryType level, EventCodes.MajorCode majorCode, EventCodes.MinorCode minorCode, string message)
        {
            Log(level, majorCode, minorCode, message);
        }

        public void Log(EventLogEntryType level, EventCodes.MajorCode majorCode, EventCodes.MinorCode minorCode, string message)
        {
            try
            {
                EventLog.WriteEntry(EventSource, string.Format("{0} {1}: {2}", majorCode, minorCode, message), level, (int)majorCode);
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to write event {0} {1} to the event log: {2}", majorCode, minorCode, e.Message);
            }
        }

        public void LogOperationProgress(EventLogEntryType level, EventCodes.MinorCode minorCode, string message)
        {
            Log(level, EventCodes.MajorCode.CLIENT_PROGRESS, minorCode, message);
        }
    }
}
