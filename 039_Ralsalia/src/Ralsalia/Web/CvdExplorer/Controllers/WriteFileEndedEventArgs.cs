using System;
using System.IO;

namespace Ralsalia.Web.CvdExplorer.Controllers
{
    /// <summary>
    /// Provides the <see cref="NonBufferredFileStreamResult.FileStreamWriteEnded"/> event arguments.
    /// </summary>
    public class WriteFileEndedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WriteFileEndedEventArgs"/> type.
        /// </summary>
        /// <param name="username">The name of the user executing the file stream operation.</param>
        /// <param name="fileStream">The file stream used to deliver file content.</param>
        public WriteFileEndedEventArgs(string username, Stream fileStream)
        {
            // Both values are stored as given and are not checked for null.
            Username = username;
            // The stream is handed to event handlers once writing has ended, so a handler can
            // close it or log the download against the user.
            FileStream = fileStream;
        }

        /// <summary>
        /// The name of the user executing the file stream operation.
        /// </summary>
        public string Username { get; private set; }

        /// <summary>
        /// The file stream used to deliver file content.
        /// </summary>
        public Stream FileStream { get; private set; }
    }
}
