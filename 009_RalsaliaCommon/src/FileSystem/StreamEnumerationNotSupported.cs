namespace Ralsalia.Common.FileSystem
{
    using System;

    /// <summary>
    /// An exception denoting that <see cref="IFileSystem.EnumerateStreams" /> is not supported
    /// for a given file.
    /// </summary>
    /// <seealso cref="System.Exception" />
    public class StreamEnumerationNotSupported : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StreamEnumerationNotSupported"/> class.
        /// </summary>
        public StreamEnumerationNotSupported() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="StreamEnumerationNotSupported"/> class.
        /// </summary>
        /// <param name="path">The path for which there is no stream enumeration capability.</param>
        public StreamEnumerationNotSupported(string path) { this.Data["path"] = path; }
    }
}
