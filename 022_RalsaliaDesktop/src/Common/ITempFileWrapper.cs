using System;

namespace Ralsalia.Desktop.Common
{
    /// <summary>
    /// Represents a temporary file that we go to the effort to instance
    /// rather than use a temporary method because we do not know how the
    /// file will be deleted, since it may caused by external processes such
    /// as desktop cleaning.
    /// </summary>
    public interface ITempFileWrapper : IDisposable
    {
        /// <summary>
        /// Disposing the wrapper ends the temp file's lifetime.
        /// </summary>
        string FileName { get; }
    }
}
