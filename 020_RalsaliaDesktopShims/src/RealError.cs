using System;

namespace Ralsalia.Desktop.Shims
{
    public class RealError : Exception
    {
        private string message;
        public RealError(string message)
        {
            this.message = message;
        }

        public override string ToString()
        {
            // The message is used as a format string, so a message holding '{' or '}' makes
            // string.Format throw.
            return string.Format(message);
        }
    }
}
