using System;

namespace Ralsalia.Net.ChunkStore
{
    /// <summary>
    /// A chunk cache container file whose header or index cannot be read; the cache deletes such
    /// a file.
    /// </summary>
    public class InvalidContainerException : Exception
    {
        public InvalidContainerException(string message)
            : base(message)
        {
        }

        public InvalidContainerException(string format, params object[] args)
            : base(string.Format(format, args))
        {
        }

        public InvalidContainerException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
