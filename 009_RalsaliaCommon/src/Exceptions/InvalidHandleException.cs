/*
 * An IOException type for an invalid handle, with an optional custom message.
 */
using System.IO;

namespace Ralsalia.Common.Exceptions
{
    public class InvalidHandleException : IOException
    {
        public InvalidHandleException()
        {
        }

        public InvalidHandleException(string message) : base(message)
        {
        }
    }
}
