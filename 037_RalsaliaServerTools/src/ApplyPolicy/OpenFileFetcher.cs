using Ralsalia.Common.FileSystem;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Common.FileSystem.Flattening;

namespace Ralsalia.Server.Tools.ApplyPolicy
{
    /// <summary>
    /// Opens a file from the newest layer that holds it: Result is the open stream (the caller
    /// disposes it) and FoundVersion the layer it came from; both stay null when no layer has it.
    /// </summary>
    public class OpenFileFetcher : ILayeredFileFetcher
    {
        public IFileStream Result { get; private set; }
        public string FoundVersion { get; private set; }

        public bool TryFetchFile(IFileSystemConnector fsConnector, FileProperties fileProperties, string version)
        {
            if (!fsConnector.SrcFileSystem.Exists(fileProperties))
            {
                return false;
            }
            Result = fsConnector.SrcFileSystem.OpenFileRead(fileProperties);
            FoundVersion = version;
            return true;
        }
    }
}
