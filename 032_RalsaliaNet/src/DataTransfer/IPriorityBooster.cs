/*
 * Raises the item with the given Signature to urgent priority.
 */
using Ralsalia.Common.Signatures;

namespace Ralsalia.Net.DataTransfer
{
    public interface IPriorityBooster
    {
        void BoostToUrgentPriority(Signature sig);
    }
}
