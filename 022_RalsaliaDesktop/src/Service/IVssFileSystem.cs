using Ralsalia.Common.FileSystem;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Reads files of a VSS snapshot under their logical paths.
    /// </summary>
    public interface IVssFileSystem : IFileOpener, IPathTranslator
    {
    }
}
