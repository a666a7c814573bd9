/*
 * Internal dedup bookkeeping that maps signatures to the paths sharing them, separately for data
 * and for meta, with GetNext iteration plus compaction and cleanup.
 */
using Ralsalia.Common.Signatures;
using Ralsalia.Common.Manifest;

namespace Ralsalia.Common.Dedup
{
    public interface IInternalDedupDictionary
    {
        bool AddDataInternalDedup(Signature signature, string path);
        bool AddMetaInternalDedup(Signature signature, string path, EntryType type);
        string GetNextDataInternalDedup(Signature signature);
        string GetNextMetaInternalDedup(Signature signature, out EntryType type);
        void Compress();
        bool Clean();
    }

    /// <summary>
    /// Per-signature record of the total path length, the start offset in a file, and an occurrence
    /// count.
    /// </summary>
    public interface IInternalDedupInfoElement
    {
        uint SigTotalPathLen { get; set; }
        uint StartOffsetInFile { get; set; }

        bool IsSigSingleOccurence();
        void IncSigOccurence();
    }
}
