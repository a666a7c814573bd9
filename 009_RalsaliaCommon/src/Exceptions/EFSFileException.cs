/*
 * Declares an exception type that wraps another exception together with a message.
 */
using System;

namespace Ralsalia.Common.Exceptions
{
    public class EFSFileException : Exception
    {
        public EFSFileException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
