using Ralsalia.Common.FileSystem;

namespace Ralsalia.Common.Dedup
{
    /// <summary>
    /// Reads the files of a manifest from two places: content that the dedup index holds is read
    /// from it, anything else (or everything, without a dedup index) through the file opener.
    /// </summary>
    public class CombinedFileOpener : ICombinedFileOpener
    {
        private readonly IFileOpener fileOpener;
        private readonly IDedupIndex dedupIndex;

        public CombinedFileOpener(IFileOpener fileOpener, IDedupIndex dedupIndex)
        {
            this.fileOpener = fileOpener;
            this.dedupIndex = dedupIndex;
        }

        public IDedupIndex DedupIndex
        {
            get { return dedupIndex; }
        }

        public IFileOpener FileOpener
        {
            get { return fileOpener; }
        }

        public IFileStream OpenDataAccessStream(FileProperties properties)
        {
            if (dedupIndex != null)
            {
                IFileStream stream = dedupIndex.OpenFileRead(properties, false);
                if (stream != null)
                {
                    return stream;
                }
            }

            return fileOpener.OpenFileRead(properties);
        }

        public MetaData GetMetaData(FileProperties properties)
        {
            if (dedupIndex != null)
            {
                MetaData metaData = dedupIndex.GetMetadata(properties);
                if (metaData != null)
                {
                    return metaData;
                }
            }

            return fileOpener.GetMetadata(properties);
        }

        /// <summary>
        /// Content the dedup index has already validated needs no second check.
        /// </summary>
        public bool ShouldVerifyData(FileProperties properties)
        {
            if (dedupIndex == null)
            {
                return true;
            }

            SisCheckResult result = properties.type == FileType.MetaData
                ? dedupIndex.CheckMetadata(properties)
                : dedupIndex.CheckGen2Data(properties);
            return result != SisCheckResult.FoundAndValidated;
        }
    }
}
