using System;
using log4net;
using log4net.Core;

namespace Ralsalia.Common.Logger
{
    /// <summary>
    /// ILogger over a log4net logger; Verbose and Trace go out at log4net's levels of those names.
    /// </summary>
    internal class LogImpl : ILogger
    {
        private static readonly Type DeclaringType = typeof(LogImpl);
        private readonly ILog log;

        public LogImpl(ILog log)
        {
            this.log = log;
        }

        public void Shutdown()
        {
            log.Logger.Repository.Shutdown();
        }

        public bool IsVerboseEnabled
        {
            get { return log.Logger.IsEnabledFor(Level.Verbose); }
        }

        public void Verbose(object message, Exception exception)
        {
            log.Logger.Log(DeclaringType, Level.Verbose, message, exception);
        }

        public void VerboseFormat(string format, params object[] args)
        {
            if (IsVerboseEnabled)
            {
                log.Logger.Log(DeclaringType, Level.Verbose, string.Format(format, args), null);
            }
        }

        public bool isTraceEnabled
        {
            get { return log.Logger.IsEnabledFor(Level.Trace); }
        }

        public void Trace(object message, Exception exception)
        {
            log.Logger.Log(DeclaringType, Level.Trace, message, exception);
        }

        public void Trace(string message)
        {
            log.Logger.Log(DeclaringType, Level.Trace, message, null);
        }

        public void TraceFormat(string format, params object[] args)
        {
            if (isTraceEnabled)
            {
                log.Logger.Log(DeclaringType, Level.Trace, string.Format(format, args), null);
            }
        }

        public bool IsDebugEnabled { get { return log.IsDebugEnabled; } }
        public void Debug(object message, Exception exception) { log.Debug(message, exception); }
        public void Debug(string message) { log.Debug(message); }
        public void DebugFormat(string format, params object[] args) { log.DebugFormat(format, args); }

        public bool IsInfoEnabled { get { return log.IsInfoEnabled; } }
        public void Info(object message, Exception exception) { log.Info(message, exception); }
        public void Info(string message) { log.Info(message); }
        public void InfoFormat(string format, params object[] args) { log.InfoFormat(format, args); }

        public bool IsWarnEnabled { get { return log.IsWarnEnabled; } }
        public void Warn(object message, Exception exception) { log.Warn(message, exception); }
        public void Warn(string message) { log.Warn(message); }
        public void WarnFormat(string format, params object[] args) { log.WarnFormat(format, args); }

        public bool IsErrorEnabled { get { return log.IsErrorEnabled; } }
        public void Error(object message, Exception exception) { log.Error(message, exception); }
        public void Error(string message) { log.Error(message); }
        public void ErrorFormat(string format, params object[] args) { log.ErrorFormat(format, args); }

        public bool IsFatalEnabled { get { return log.IsFatalEnabled; } }
        public void Fatal(object message, Exception exception) { log.Fatal(message, exception); }
        public void FatalFormat(string format, params object[] args) { log.FatalFormat(format, args); }
    }
}
