using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Server.Common.FileSystem
{
    /// <summary>
    /// Turns the dedup file system toward the second-generation store (SIS2, a batch store) for
    /// what that store holds: meta data found there is read from there, the rest from the dedup
    /// file system, which also takes everything written.
    /// </summary>
    public class VaneFileSystem : DedupFileSystemDecorator
    {
        private readonly IBatchFileSystem sis2FileSystem;

        public VaneFileSystem(IDedupFileSystem dedupFileSystem, IBatchFileSystem sis2FileSystem)
            : base(dedupFileSystem)
        {
            this.sis2FileSystem = sis2FileSystem;
        }

        public override bool ExistsInSis2(FileProperties properties)
        {
            return sis2FileSystem.BatchExists(properties.ToList()).Count > 0;
        }

        public override SisCheckResult CheckMetadata(FileProperties properties)
        {
            return ExistsInSis2(properties) ? SisCheckResult.Found : base.CheckMetadata(properties);
        }

        public override MetaData GetMetadata(FileProperties properties)
        {
            if (properties.type == FileType.MetaData && !properties.signature.IsNull)
            {
                byte[] bytes;
                if (sis2FileSystem.BatchRead(properties.ToList()).TryGetValue(properties, out bytes) && bytes != null)
                {
                    return MetaData.Deserialize(bytes);
                }
            }
            return base.GetMetadata(properties);
        }
    }
}
