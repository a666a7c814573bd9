/*
 * Wraps a NotSupportedException raised when server-side SSL is given a certificate without its
 * private key, with a fixed message.
 */
using System;

namespace Ralsalia.Common.Exceptions
{
    public class MissingSslPrivateKeyException : Exception
    {
        public const string ExceptionStr = "The server mode SSL must use a certificate with the associated private key";

        public MissingSslPrivateKeyException(NotSupportedException e)
            : base(ExceptionStr, e)
        {
        }
    }
}
