/*
 * Entry of a compact hash structure, giving its InPlaceSig hash and whether the slot is empty.
 */
using Ralsalia.Common.Signatures;

namespace Ralsalia.Common.DataStructures
{
    public interface ICompactHashEntry
    {
        InPlaceSig Hash { get; }
        bool IsEmpty { get; }
    }
}
