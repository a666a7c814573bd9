using System;
using System.Threading;
using Ralsalia.Common.Logger;

namespace Ralsalia.Common.Exceptions
{
    /// <summary>
    /// Tells which exceptions a catch-all handler must let through: those after which the process
    /// cannot go on safely.
    /// </summary>
    public static class ExceptionUtils
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ExceptionUtils));

        /// <summary>
        /// Lets a fatal exception out of a catch-all handler, with its stack trace kept.
        /// </summary>
        public static void ReThrowExceptionIfFatal(this Exception e)
        {
            if (IsExceptionFatal(e)) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e).Throw();
        }

        /// <summary>
        /// The message followed by the exception's data entries, its inner exceptions' messages
        /// and the exception itself; the message alone when there is no exception, null for a
        /// null message.
        /// </summary>
        public static string AddExceptionDataToMessage(this string message, Exception e)
        {
            if (message == null || e == null)
            {
                return message;
            }
            var builder = new System.Text.StringBuilder().AppendLine(message);
            if (e.Data.Count != 0)
            {
                builder.AppendLine("Exception data:");
                foreach (var key in e.Data.Keys)
                {
                    builder.Append(key).Append(" = ").Append(e.Data[key]).AppendLine();
                }
            }
            for (Exception inner = e.InnerException; inner != null; inner = inner.InnerException)
            {
                builder.AppendLine(inner.Message);
            }
            return builder.Append(e).ToString();
        }

        /// <summary>
        /// Whether the TLS handshake failed because the server certificate has no private key.
        /// </summary>
        public static bool IsMissingSslPrivateKeyException(NotSupportedException e)
        {
            return e.Message.Contains(MissingSslPrivateKeyException.ExceptionStr);
        }

        /// <summary>
        /// Whether the TLS handshake failed on a packet that is not TLS.
        /// </summary>
        public static bool IsUnexpectedSslFormatException(System.IO.IOException e)
        {
            return e.Message.Contains(UnexpectedSslFormatException.ExceptionStr);
        }

        public static bool IsExceptionFatal(this Exception e)
        {
            return IsExceptionFatal(e, true);
        }

        /// <summary>
        /// Out of memory, stack overflow, access violation, a thread abort and the project's own
        /// FatalException are fatal. With logFatal a fatal exception is also logged.
        /// </summary>
        public static bool IsExceptionFatal(Exception e, bool logFatal)
        {
            bool fatal = e is OutOfMemoryException || e is StackOverflowException || e is AccessViolationException
                         || e is ThreadAbortException || e is FatalException;
            if (fatal && logFatal)
            {
                logger.Fatal("Fatal exception", e);
            }
            return fatal;
        }

        /// <summary>
        /// The socket error behind an exception: a SocketException's own code, the code of the
        /// SocketException an IOException wraps, or SocketError.SocketError for anything else.
        /// </summary>
        public static System.Net.Sockets.SocketError ExtractSocketError(this Exception e)
        {
            for (Exception current = e; current != null; current = current.InnerException)
            {
                var socketException = current as System.Net.Sockets.SocketException;
                if (socketException != null)
                {
                    return socketException.SocketErrorCode;
                }
            }
            return System.Net.Sockets.SocketError.SocketError;
        }

        /// <summary>
        /// True when creating a performance counter category failed because the category exists.
        /// </summary>
        public static bool IsCategoryAlreadyExistException(InvalidOperationException e)
        {
            return e.Message.IndexOf(CategoryAlreadyExistsException.ExceptionStr, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The exception's type, message and stack trace with those of its inner exceptions.
        /// </summary>
        public static string ExceptionToString(Exception e)
        {
            return e == null ? string.Empty : e.ToString();
        }
    }
}
