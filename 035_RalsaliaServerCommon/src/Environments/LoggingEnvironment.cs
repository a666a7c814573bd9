using Ralsalia.Common.Events;
using Ralsalia.Server.Common.Logging;

namespace Ralsalia.Server.Common.Environments
{
    /// <summary>
    /// The logging a server process has before it reaches its database: events go to the log
    /// named by the logger name.
    /// </summary>
    public class LoggingEnvironment : ILoggingEnvironment
    {
        private readonly IBasicEventLogger winEventLogger;

        public LoggingEnvironment(EventSource source, string eventLoggerName)
        {
            winEventLogger = new BasicEventLogger(source, eventLoggerName);
        }

        public IBasicEventLogger WinEventLogger
        {
            get { return winEventLogger; }
        }
    }
}
