using Ralsalia.Common.FileSystem;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.FileSystem.Flattening
{
    /// <summary>
    /// The temp area of a CVD, where the next layer is staged: everything is written to and
    /// listed from the temp folder, and a file or metadata read that the temp folder does not
    /// hold yet comes from the CVD's layers, as the CVD shows it now.
    /// </summary>
    public class LayeredTempArea : MountedFileSystem
    {
        private readonly LayeredFileOpener layers;

        public LayeredTempArea(IFileSystem fileSystem, string tempPath, LayeredFileSystem layeredFileSystem, IServerCommonEnvironment serverCommonEnvironment)
            : base(fileSystem, tempPath)
        {
            layers = new LayeredFileOpener(serverCommonEnvironment, layeredFileSystem, fileSystem.Id);
        }

        public override IFileStream OpenFileRead(FileProperties properties)
        {
            return Exists(properties) ? base.OpenFileRead(properties) : layers.OpenFileRead(properties);
        }

        public override MetaData GetMetadata(FileProperties properties)
        {
            return Exists(properties) ? base.GetMetadata(properties) : layers.GetMetadata(properties);
        }
    }
}
