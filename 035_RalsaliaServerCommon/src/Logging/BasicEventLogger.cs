using System;
using Ralsalia.Common.Events;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Resources;

namespace Ralsalia.Server.Common.Logging
{
    /// <summary>
    /// Writes server events, with their major and minor code texts, to the log named by the
    /// logger name (for example "ServerEventLogger"). It reports nothing to the database.
    /// </summary>
    public class BasicEventLogger : IBasicEventLogger
    {
        private readonly EventSource source;
        private readonly ILogger log;

        public BasicEventLogger(EventSource source, string loggerName)
        {
            this.source = source;
            this.log = LogFactory.GetLogger(loggerName);
        }

        public EventSource Source
        {
            get { return source; }
        }

        public void LogEvent(EventSeverity eventSeverity, ServerEventMajorCode shortDescription, ServerEventMinorCode longDescription, Exception e, params object[] longDescriptionParams)
        {
            LogEvent(EventType.Server, source.ToString(), eventSeverity, shortDescription, longDescription, e == null ? null : e.ToString(), longDescriptionParams);
        }

        public void LogEvent(EventSeverity eventSeverity, ServerEventMajorCode shortDescription, ServerEventMinorCode longDescription, string exceptionDescription, params object[] longDescriptionParams)
        {
            LogEvent(EventType.Server, source.ToString(), eventSeverity, shortDescription, longDescription, exceptionDescription, longDescriptionParams);
        }

        public void LogEvent(EventType eventType, string eventSource, EventSeverity eventSeverity, ServerEventMajorCode shortDescription, ServerEventMinorCode longDescription, string exceptionDescription, params object[] longDescriptionParams)
        {
            string text = FormatEvent(eventType, eventSource, shortDescription, longDescription, exceptionDescription, longDescriptionParams);
            switch (eventSeverity)
            {
                case EventSeverity.Critical:
                    log.Error(text);
                    break;
                case EventSeverity.Warning:
                    log.Warn(text);
                    break;
                case EventSeverity.Info:
                    log.Info(text);
                    break;
                default:
                    log.Debug(text);
                    break;
            }
        }

        /// <summary>
        /// "source [type] major-text: minor-text", the minor text formatted with the parameters,
        /// then the exception on a line of its own. A code without a text shows as its name.
        /// </summary>
        public static string FormatEvent(EventType eventType, string eventSource, ServerEventMajorCode shortDescription, ServerEventMinorCode longDescription, string exceptionDescription, object[] longDescriptionParams)
        {
            string major = EventCode.GetShortDescription((long)shortDescription) ?? shortDescription.ToString();
            string minor = EventCode.GetLongDescription((long)longDescription) ?? longDescription.ToString();
            if (longDescriptionParams != null && longDescriptionParams.Length > 0)
            {
                try
                {
                    minor = string.Format(minor, longDescriptionParams);
                }
                catch (FormatException)
                {
                    minor = minor + " " + string.Join(", ", longDescriptionParams);
                }
            }
            string text = string.Format("{0} [{1}] {2}: {3}", eventSource, eventType, major, minor);
            return string.IsNullOrEmpty(exceptionDescription) ? text : text + Environment.NewLine + exceptionDescription;
        }
    }
}
