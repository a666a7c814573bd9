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
        public static void ReThrowExceptionIfFatal(Exception e)
        {
            if (IsExceptionFatal(e)) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e).Throw();
        }

        public static bool IsExceptionFatal(Exception e)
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
