/*
 * Wraps the IOException raised when an SSL handshake fails because the peer closed the transport
 * stream, with a fixed message.
 */
using System;
using System.IO;

namespace Ralsalia.Common.Exceptions
{
    public class RemotePartyClosedSslStreamException : Exception
    {
        public const string ExceptionStr = "Authentication failed because the remote party has closed the transport stream";

        public RemotePartyClosedSslStreamException(IOException e)
            : base(ExceptionStr, e)
        {
        }
    }
}
