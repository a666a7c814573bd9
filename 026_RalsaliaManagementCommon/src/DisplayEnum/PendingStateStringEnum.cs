using Ralsalia.Common;

namespace Ralsalia.Management.Common.DisplayEnum
{
    /// <summary>
    /// Keyed by int, so the count check used elsewhere is absent here, and an unmapped PendingState
    /// value simply has no label.
    /// </summary>
    public class PendingStateStringEnum : DisplayEnum<int>
    {
        public PendingStateStringEnum()
        {
            Add((int) ManagementStrings.PendingState.PendingAssignment,
                ManagementStrings.PendingAssignment());
            Add((int) ManagementStrings.PendingState.PendingRegistration,
                ManagementStrings.PendingRegistration());
            Add((int) ManagementStrings.PendingState.PendingCVDCreation,
                ManagementStrings.PendingCvdCreation());
            Add((int)ManagementStrings.PendingState.PendingRestore,
                ManagementStrings.PendingRestore());
            Add((int)ManagementStrings.PendingState.PendingToken, ManagementStrings.PendingToken());
            Add((int)ManagementStrings.PendingState.PendingResolution, ManagementStrings.PendingResolution());
        }
    }
}
