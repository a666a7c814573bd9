namespace Ralsalia.Common.Exceptions
{
    /// <summary>
    /// An exception that will be thrown when client received null or incomplete write to it.
    /// </summary>
    public class IncompleteWriteException:System.IO.IOException
    {
        /// <summary>
        /// Derives from IOException, so handlers that catch IOException also catch it.
        /// </summary>
        public IncompleteWriteException(string message)
            :base(message)
        {
        }
    }
}
