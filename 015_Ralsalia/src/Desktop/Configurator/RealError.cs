using System;

namespace Ralsalia.Desktop.Configurator
{
    /// <summary>
    /// Exception whose ToString puts the supplied message ahead of the standard exception text,
    /// separated by a newline.
    /// </summary>
    public class RealError : Exception
    {
        #region Constructors
        public RealError(string message) : base(message)
        {
            this.message = message;
        }
        #endregion Constructors

        #region Fields
        private readonly string message;
        #endregion Fields

        #region Methods
        /// <summary>
        /// The message is kept in a private field and passed to the base constructor, so the base
        /// Message property carries it too.
        /// </summary>
        public override string ToString()
        {
            return message + "\n" + base.ToString();
        }
        #endregion Methods
    }
}
