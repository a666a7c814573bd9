/*
 * Exception type that only passes its message to the base Exception.
 */
using System;

namespace Ralsalia.Server.Tools.Common
{
    public class SyntaxException : Exception
    {
        public SyntaxException(string message) : base(message)
        {
        }
    }
}
