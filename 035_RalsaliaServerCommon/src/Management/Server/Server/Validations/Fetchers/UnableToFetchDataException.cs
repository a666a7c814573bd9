/*
 * Exception raised when validation data cannot be fetched, optionally wrapping the underlying
 * exception that caused the failure.
 */
using System;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Fetchers
{
    public class UnableToFetchDataException : Exception
    {
        public UnableToFetchDataException(string message) : base(message)
        {}

        public UnableToFetchDataException(string message, Exception innerException) : base(message, innerException)
        {}
    }
}
