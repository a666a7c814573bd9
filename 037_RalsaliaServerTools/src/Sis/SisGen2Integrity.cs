using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common.FileSystem;

namespace Ralsalia.Server.Tools.Sis
{
    /// <summary>
    /// Collects the GEN2 entries of a storage volume's SIS: those whose header holds the GEN2
    /// reference count (content shared by so many CVDs that it is never freed).
    /// </summary>
    public class SisGen2Integrity : SisBase
    {
        private readonly IFileSystem volumeFileSystem;
        private readonly TextWriter output;
        private readonly SyncSet<Signature> gen2Signatures = new SyncSet<Signature>("SisGen2Integrity", uint.MaxValue);

        public SisGen2Integrity(IFileSystem fileSystem, string storageRoot, TextWriter output)
        {
            volumeFileSystem = new MountedFileSystem(fileSystem, storageRoot);
            this.output = output;
        }

        public void ReadGen2Cache()
        {
            Scan(volumeFileSystem, "SIS", scanEntry =>
            {
                using (IFileStream stream = volumeFileSystem.OpenFile(new FileProperties { path = scanEntry.Path }, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    if (GetHeader(stream).IsGen2)
                        gen2Signatures.Add(AssembleSignature(scanEntry.Path));
                }
            });
            output.WriteLine("GEN2 SIS entries: {0}", gen2Signatures.Count);
        }

        public SyncSet<Signature> GetGen2Cache()
        {
            return gen2Signatures;
        }
    }
}
