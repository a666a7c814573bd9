using System;

namespace Ralsalia.Server.Server
{
    /// <summary>
    /// A failure of the single instance store under a transfer: the server treats the file it was
    /// reading or writing as corrupted and reports the store's volume as inconsistent.
    /// </summary>
    public class SisErrorException : Exception
    {
        public SisErrorException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
