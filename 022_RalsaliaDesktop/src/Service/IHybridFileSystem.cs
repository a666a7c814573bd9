/*
 * Combines IVssFileSystem, IFileOpener and IPathTranslator, and adds native file registration with
 * or without an explicit translated path.
 */
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Desktop.Service
{
    public interface IHybridFileSystem : IVssFileSystem, IFileOpener, IPathTranslator
    {
        void RegisterNativeFile(string path);
        void RegisterNativeFile(string path, string translatedPath);
    }
}
