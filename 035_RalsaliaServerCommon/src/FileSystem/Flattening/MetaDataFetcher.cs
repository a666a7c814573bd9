/*
 * Tries one version of a layered file for its metadata. It forces the requested type to PlainData,
 * asks the connector's source file system, and on a hit caches the metadata and records the
 * version that supplied it.
 */
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Server.Common.FileSystem.Flattening
{
    public class MetaDataFetcher : ILayeredFileFetcher
    {
        private readonly IMetaDataCacheWriter metaDataCacheWriter;

        public MetaDataFetcher(IMetaDataCacheWriter metaDataCacheWriter)
        {
            this.metaDataCacheWriter = metaDataCacheWriter;
        }

        public MetaData Result { get; private set; }
        public string FoundVersion { get; private set; }

        public bool TryFetchFile(IFileSystemConnector fsConnector, FileProperties fileProperties, string version)
        {
            // This changes the caller's FileProperties, not a copy.
            fileProperties.type = FileType.PlainData;
            Result = fsConnector.SrcFileSystem.GetMetadata(fileProperties);
            // On a miss, Result becomes null but FoundVersion keeps its earlier value.
            if (Result == null)
            {
                return false;
            }
            metaDataCacheWriter.Add(Result);
            FoundVersion = version;
            return true;
        }
    }
}
