/*
 * An IOException that carries an error code, a last-error value and an optional path. It is logged
 * at error level as soon as it is constructed, even if it is caught later.
 */
using System;
using System.IO;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Common
{
    public class SecurityWrapperException : IOException
    {
        private readonly ulong errorCode;
        private readonly ulong lastError;

        private readonly string path;
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(SecurityWrapperException));

        public SecurityWrapperException(ulong errorCode, ulong lastError)
        {
            this.errorCode = errorCode;
            this.lastError = lastError;
            logger.Error(ToString());
        }

        public SecurityWrapperException(ulong errorCode, ulong lastError, string path)
        {
            this.errorCode = errorCode;
            this.lastError = lastError;
            this.path = path;
            logger.Error(ToString());
        }

        public ulong ErrorCode => errorCode;

        /// <summary>
        /// The path part appears only when path is set. For example, codes 5 and 2 without a path
        /// give "Security Exception 5, Last error: 2", followed by a newline and the base text.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Security Exception {0}, Last error: {1}{2}{3}\n{4}", errorCode, lastError,
                path == null ? "" : ", Path: ", path ?? "", base.ToString());
        }
    }
}
