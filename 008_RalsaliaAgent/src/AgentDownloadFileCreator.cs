using System.IO;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Agent
{
    /// <summary>
    /// The file creator an agent download writes through: every call goes to the download's own
    /// file creator. The reflector's cache copy is layered over it by ProxyFileCreator.
    /// </summary>
    public class AgentDownloadFileCreator : IFileCreator
    {
        private readonly IFileCreator fileCreator;

        public AgentDownloadFileCreator(IFileCreator fileCreator)
        {
            this.fileCreator = fileCreator;
        }

        public FileSystemId Id
        {
            get { return fileCreator.Id; }
        }

        public IFileStream CreateFile(FileProperties properties)
        {
            return fileCreator.CreateFile(properties);
        }

        public IFileStream CreateFile(FileProperties properties, FileStreamFlags flags)
        {
            return fileCreator.CreateFile(properties, flags);
        }

        public void CreateDirectory(FileProperties properties)
        {
            fileCreator.CreateDirectory(properties);
        }

        public void CopyFile(FileProperties properties, string dstPath)
        {
            fileCreator.CopyFile(properties, dstPath);
        }

        public void CopyMetaData(FileProperties srcProperties, string dstPath)
        {
            fileCreator.CopyMetaData(srcProperties, dstPath);
        }

        public void SetMetadata(FileProperties properties, MetaData metaData)
        {
            fileCreator.SetMetadata(properties, metaData);
        }

        public IFileStream OpenExistingFile(FileProperties properties, FileAccess access)
        {
            return fileCreator.OpenExistingFile(properties, access);
        }
    }
}
