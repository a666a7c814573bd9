/*
 * Exception whose ToString gives only the constructor's message, without the type name and stack
 * trace that Exception.ToString adds.
 */
using System;

namespace Ralsalia.Desktop.Shims
{
    public class RealError : Exception
    {
        private string message;
        public RealError(string message) : base(message)
        {
            this.message = message;
        }

        public override string ToString()
        {
            // The message is returned as is.
            return message;
        }
    }
}
