/*
 * Wraps the IOException from an SSL handshake that received a packet in an unexpected format, with
 * a fixed message.
 */
using System;
using System.IO;

namespace Ralsalia.Common.Exceptions
{
    public class UnexpectedSslFormatException : Exception
    {
        public const string ExceptionStr = "The handshake failed due to an unexpected packet format";

        public UnexpectedSslFormatException(IOException e)
            : base(ExceptionStr, e)
        {
        }
    }
}
