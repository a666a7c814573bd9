/*
 * Thrown when a looked-up key is absent; the message is fixed.
 */
using System;

namespace Ralsalia.Common.Exceptions
{
    public class InvalidKeyException : Exception
    {
        public InvalidKeyException()
            : base("The supplied key doesn't exist")
        {
        }
    }
}
