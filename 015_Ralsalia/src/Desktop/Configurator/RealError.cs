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
        public RealError(string message)
        {
            this.message = message;
        }
        #endregion Constructors

        #region Fields
        private readonly string message;
        #endregion Fields

        #region Methods
        /// <summary>
        /// The message is kept in a private field, not passed to the base constructor, so the base
        /// Message property does not carry it.
        /// </summary>
        public override string ToString()
        {
            return message + "\n" + base.ToString();
        }
        #endregion Methods
    }
}
