using Ralsalia.Common.Events;

namespace Ralsalia.Server.Common.FileSystem.BatchingUnit
{
    /// <summary>
    /// The event a Mongo metric raises when its samples cross its threshold.
    /// </summary>
    public class EventData
    {
        public EventData(EventSeverity severity, ServerEventMajorCode majorCode, ServerEventMinorCode minorCode, params string[] parameters)
        {
            Severity = severity;
            MajorCode = majorCode;
            MinorCode = minorCode;
            Parameters = parameters;
        }

        public EventSeverity Severity { get; private set; }
        public ServerEventMajorCode MajorCode { get; private set; }
        public ServerEventMinorCode MinorCode { get; private set; }
        public string[] Parameters { get; private set; }
    }
}
