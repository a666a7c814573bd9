using Ralsalia.Common.Dedup;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Net.Dedup
{
    /// <summary>
    /// The dictionary entry of one signature while its paths are counted: the bytes its paths take
    /// in the dictionary file, how many were added, and the signature counted after it, which
    /// links the entries in first-seen order. Once offsets are laid out the entry is replaced by
    /// its compact form, which drops the link.
    /// </summary>
    public class InternalDedupInfoElement : IInternalDedupInfoElement
    {
        private uint occurrences;

        public uint SigTotalPathLen { get; set; }

        public uint StartOffsetInFile { get; set; }

        public Signature NextElement { get; set; }

        public void AddCount(uint bytes)
        {
            SigTotalPathLen += bytes;
        }

        public bool IsSigSingleOccurence()
        {
            return occurrences == 1;
        }

        public void IncSigOccurence()
        {
            occurrences++;
        }

        public IInternalDedupInfoElement ToCompactForm()
        {
            return new CompactElement { SigTotalPathLen = SigTotalPathLen, StartOffsetInFile = StartOffsetInFile, occurrences = occurrences };
        }

        private sealed class CompactElement : IInternalDedupInfoElement
        {
            public uint occurrences;

            public uint SigTotalPathLen { get; set; }

            public uint StartOffsetInFile { get; set; }

            public bool IsSigSingleOccurence()
            {
                return occurrences == 1;
            }

            public void IncSigOccurence()
            {
                occurrences++;
            }
        }
    }
}
