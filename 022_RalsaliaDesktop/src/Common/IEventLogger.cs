/*
 * Writes event log entries with a severity level and a major and minor event code; one overload
 * also takes an event type, and LogOperationProgress takes only a minor code.
 */
using System;
using System.Diagnostics;

namespace Ralsalia.Desktop.Common
{
	public interface IEventLogger
	{
        void Log(Ralsalia.Common.Events.EventType type, EventLogEntryType level, 
            EventCodes.MajorCode majorCode, EventCodes.MinorCode minorCode, String message);

		void Log(EventLogEntryType level,
			EventCodes.MajorCode majorCode,
			EventCodes.MinorCode minorCode,
			String message);

		void LogOperationProgress(EventLogEntryType level, 
			EventCodes.MinorCode minorCode,
			String message);
	}
}
