/*
 * Exception raised when a file cannot be encrypted; it may carry the underlying exception as its
 * cause.
 */
using System;

namespace Ralsalia.Common.Exceptions
{
    public class CantEncryptFileException : Exception
    {
        public CantEncryptFileException(string message) : base(message)
        {
        }

        public CantEncryptFileException(string message, Exception e) : base(message, e)
        {
        }
    }
}
