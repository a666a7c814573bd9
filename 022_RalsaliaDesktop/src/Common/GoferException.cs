/*
 * Wraps either plain error text or a server error record as an exception, and tells callers
 * whether the failed step may be tried again at once. When it is built from a server error, the
 * message, ToString and Status all come from that record. When it is built from text, Status stays
 * null and the exception is never retryable.
 */
namespace Ralsalia.Desktop.Common
{
    using System;
    using Ralsalia.Common;

    [Serializable]
    public class GoferException : Exception
    {
        ServerError status;

        public GoferException(string error)
            : base(error)
        {
        }

        public GoferException(ServerError status)
            : base(status.ToString())
        {
            this.status = status;
        }

        /// <summary>
        /// Returns the server error's text, or the error text when there is none, instead of the usual type name, message and stack trace.
        /// </summary>
        public override string ToString()
        {
            return status != null ? status.ToString() : Message;
        }

        public ServerError Status
        {
            get
            {
                return status;
            }
        }

        public bool ImmediateRetryable
        {
            get
            {
                if (status == null)
                {
                    return false;
                }
                // Only these five server codes count as retryable right away. Any other code
                // returns false.
                switch (status.ErrorCode)
                {
                    case ServerError.Code.NotEnoughDiskSpace:
                    case ServerError.Code.SecurityExpired:
                    case ServerError.Code.SecurityServiceError:
                    case ServerError.Code.CouldNotRetrieveBootInfo:
                    case ServerError.Code.FileNotRetrievableAtThisMoment:
                        return true;
                    default:
                        return false;
                }
            }
        }
    }
}
