/*
 * Opens files for reading and reads their metadata by passing each incoming path through an
 * IPathTranslator and handing the result to a native file opener. The translator and the
 * FileSystemId reported by Id are fixed at construction. They come either from one skeleton file
 * creator, which serves as both, or from the two-argument constructor.
 */
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public class SkeletonFileOpener: IFileOpener
    {

        private readonly ILogger logger = LogFactory.GetLogger(typeof(SkeletonFileOpener));
        private INativeFileOpener innerFileSystem = T.Self.GetNativeFileOpener();
        private IPathTranslator translator;
        private FileSystemId fileSystemId;

        public SkeletonFileOpener(ISkeletonFileCreator fileCreator)
        {
            fileSystemId = fileCreator.Id;
            translator = fileCreator;
        }

        public SkeletonFileOpener(FileSystemId id, IPathTranslator translator)
        {
            this.fileSystemId = id;
            this.translator = translator;
        }

        public FileSystemId Id
        {
            get { return fileSystemId; }
        }

        public IFileStream OpenFileRead(FileProperties properties)
        {
            return innerFileSystem.OpenFileRead(TranslatePath(properties.path));
        }

        public MetaData GetMetadata(FileProperties properties)
        {
            string realPath = properties.path;
            return innerFileSystem.GetMetadata(TranslatePath(realPath), IsVolume(realPath));
        }

        /// <summary>
        /// A path counts as a volume root only when its length equals PathUtils.DriveStringLength
        /// and its second character is ':'. The check runs on the path as received, before
        /// translation.
        /// </summary>
        private bool IsVolume(string realPath)
        {
            if (realPath.Length != PathUtils.DriveStringLength)
                return false;
            return realPath[1] == ':';
        }

        private string TranslatePath(string path)
        {
            return translator.TranslatePath(path);
        }
    }
}
