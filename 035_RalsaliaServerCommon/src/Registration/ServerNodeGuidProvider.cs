using System.IO;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Server.Common.Registration
{
    /// <summary>
    /// The GUID a server node registers under and whether it is active, kept in "ServerGuid.dat"
    /// on the given file system: the GUID's 16 bytes, then one byte, 1 when active.
    /// </summary>
    public class ServerNodeGuidProvider : IServerNodeGuidProvider
    {
        public const string GuidFile = "ServerGuid.dat";
        private const int GuidLength = 16;

        private readonly IFileSystem fileSystem;

        public ServerNodeGuidProvider(IFileSystem fileSystem)
        {
            this.fileSystem = fileSystem;
        }

        /// <summary>
        /// Setting a GUID keeps the active flag; reading one that is not there throws GuidException.
        /// </summary>
        public System.Guid StoredGuid
        {
            get
            {
                byte[] content = Read();
                if (content == null || content.Length < GuidLength)
                {
                    throw new GuidException("No server GUID is stored in " + GuidFile);
                }
                var guid = new byte[GuidLength];
                System.Array.Copy(content, guid, GuidLength);
                return new System.Guid(guid);
            }
            set
            {
                byte[] content = Read();
                Write(value.ToByteArray(), content != null && content.Length > GuidLength && content[GuidLength] == 1);
            }
        }

        public bool Active
        {
            get
            {
                byte[] content = Read();
                return content != null && content.Length > GuidLength && content[GuidLength] == 1;
            }
            set
            {
                Write(StoredGuid.ToByteArray(), value);
            }
        }

        private byte[] Read()
        {
            if (!fileSystem.Exists(FileProperties.DiskOnly(GuidFile)))
            {
                return null;
            }
            using (IFileStream stream = fileSystem.OpenFileRead(FileProperties.DiskOnly(GuidFile)))
            using (var memory = new MemoryStream())
            {
                new StreamWrapper(stream).CopyTo(memory);
                return memory.ToArray();
            }
        }

        private void Write(byte[] guid, bool active)
        {
            using (IFileStream stream = fileSystem.OpenFile(FileProperties.DiskOnly(GuidFile), FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(guid, 0, guid.Length);
                stream.Write(new[] { active ? (byte)1 : (byte)0 }, 0, 1);
            }
        }
    }
}
