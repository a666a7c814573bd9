/*
 * Declares a leveled logging contract with seven levels, Verbose, Trace, Debug, Info, Warn, Error
 * and Fatal. Each level has an enabled flag, an overload taking a message object with an
 * exception, and a format overload with arguments. The Trace, Debug, Info, Warn and Error levels
 * also take a plain string message. Shutdown stands apart from the levels and ends the logger as a
 * whole.
 */
namespace Ralsalia.Common.Logger
{
    public interface ILogger
    {
        void Shutdown();

        bool IsVerboseEnabled { get; }

        void Verbose(object message, System.Exception exception);

        /// <summary>
        /// Format and arguments are passed separately, so the text only has to be built when the
        /// level is on.
        /// </summary>
        void VerboseFormat(string format, params object[] args);

        bool isTraceEnabled { get; }

        void Trace(object message, System.Exception exception);

        void Trace(string message);

        void TraceFormat(string format, params object[] args);

        bool IsDebugEnabled { get; }

        void Debug(object message, System.Exception exception);

        void Debug(string message);

        void DebugFormat(string format, params object[] args);

        bool IsInfoEnabled { get; }

        void Info(object message, System.Exception exception);

        void Info(string message);

        void InfoFormat(string format, params object[] args);

        bool IsWarnEnabled { get; }

        void Warn(object message, System.Exception exception);

        void Warn(string message);

        void WarnFormat(string format, params object[] args);

        bool IsErrorEnabled { get; }

        void Error(object message, System.Exception exception);

        void Error(string message);

        void ErrorFormat(string format, params object[] args);

        bool IsFatalEnabled { get; }

        void Fatal(object message, System.Exception exception);

        void FatalFormat(string format, params object[] args);
    }
}
