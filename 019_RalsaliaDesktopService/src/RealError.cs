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

        public RealError(string message) : base(message)
        {
            this.message = message;
        }

        /// <summary>
        /// The stored message goes before the base text; it is also passed to the base constructor,
        /// so the base Message property carries it.
        /// </summary>
        public override string ToString()
        {
            return message + "\n" + base.ToString();
        }
    }
}
