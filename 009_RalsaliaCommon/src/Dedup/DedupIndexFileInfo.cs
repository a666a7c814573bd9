using Ralsalia.Common.Signatures;

namespace Ralsalia.Common.Dedup
{
    /// <summary>
    /// What a dedup index knows of a stored file: its data signature and size.
    /// </summary>
    public class DedupIndexFileInfo
    {
        public DedupIndexFileInfo(Signature dataSignature, long size)
        {
            DataSignature = dataSignature;
            Size = size;
        }

        public Signature DataSignature { get; private set; }

        public long Size { get; private set; }
    }
}
