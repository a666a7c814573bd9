using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Agent.Handlers
{
    /// <summary>
    /// A metadata cache that keeps nothing: additions are refused and every lookup misses.
    /// </summary>
    public class NullMetaDataCache : IMetaDataCache
    {
        public bool Add(Signature signature, MetaData metaData)
        {
            return false;
        }

        public bool Add(MetaData metaData)
        {
            return false;
        }

        public void Close()
        {
        }

        public MetaData Get(Signature signature)
        {
            return null;
        }
    }
}
