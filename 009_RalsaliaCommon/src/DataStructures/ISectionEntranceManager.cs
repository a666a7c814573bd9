/*
 * Hands out shared or exclusive section entry handles and reports pending attempts at exclusive
 * entry.
 */
namespace Ralsalia.Common.DataStructures
{
    public interface ISectionEntranceManager
    {
        ISectionEntranceHandle EnterSection();
        ISectionEntranceHandle EnterSectionExclusively();
        bool IsThereAnAttemptToEnterSectionExclusively();
    }
}
