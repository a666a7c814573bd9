using System;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Represents an underlying exception that was caught before
    /// delivering it to the top
    /// </summary>
    public class RealError : Exception
    {
        private string message;

        public RealError(string message)
        {
            this.message = message;
        }

        /// <summary>
        /// The stored message goes before the base text; the base Message property never sees it,
        /// because no message is passed to the base constructor.
        /// </summary>
        public override string ToString()
        {
            return message + "\n" + base.ToString();
        }
    }
}
