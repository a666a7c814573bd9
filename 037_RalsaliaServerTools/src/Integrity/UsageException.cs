/*
 * Defines an exception that only forwards a message to its base Exception.
 */
using System;

namespace Ralsalia.Server.Tools.Integrity
{
    public class UsageException : Exception
    {
        public UsageException(string message)
            : base(message)
        {
        }
    }
}
