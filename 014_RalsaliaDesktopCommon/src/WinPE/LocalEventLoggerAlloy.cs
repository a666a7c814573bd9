/*
 * Implements IEventLogger with methods that discard every call, so code handed this logger records
 * no events, whatever level or code it passes.
 */
using System.Diagnostics;
using Ralsalia.Common.Events;

namespace Ralsalia.Desktop.Common.WinPE {
  public class LocalEventLoggerAlloy : IEventLogger {
    
    #region Log

    public void Log(EventType type, EventLogEntryType level, EventCodes.MajorCode majorCode, EventCodes.MinorCode minorCode, string message) {
    }

    public void Log(EventLogEntryType level, EventCodes.MajorCode majorCode, EventCodes.MinorCode minorCode, string message) {
    }

    public void LogOperationProgress(EventLogEntryType level, EventCodes.MinorCode minorCode, string message) {
    }

    #endregion Log
  }
}
