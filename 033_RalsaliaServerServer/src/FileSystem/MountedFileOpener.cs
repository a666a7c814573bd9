namespace Ralsalia.Common.FileSystem
{
    /// <summary>
    /// Opens files below a folder of another opener, as MountedFileSystem does for a file system:
    /// path "a\b" is read as "mountPath\a\b".
    /// </summary>
    public class MountedFileOpener : IFileOpener
    {
        private readonly IFileOpener fileOpener;
        private readonly string root;

        public MountedFileOpener(IFileOpener fileOpener, string mountPath)
        {
            this.fileOpener = fileOpener;
            root = mountPath.TrimEnd('\\', '/');
        }

        public FileSystemId Id
        {
            get { return fileOpener.Id; }
        }

        public IFileStream OpenFileRead(FileProperties properties)
        {
            return fileOpener.OpenFileRead(Mount(properties));
        }

        public MetaData GetMetadata(FileProperties properties)
        {
            return fileOpener.GetMetadata(Mount(properties));
        }

        private FileProperties Mount(FileProperties properties)
        {
            if (properties.path == null)
            {
                return properties;
            }
            string relative = properties.path.TrimStart('\\', '/');
            return properties.Clone(relative.Length == 0 ? root : root + "\\" + relative);
        }
    }
}
