/*
 * Maps PendingState values, cast to int, to display text. Several labels use wording that differs
 * from the enum names: PendingActivation shows the PendingAssignment text and
 * PendingAuthentication shows the PendingRegistration text.
 */
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Common.DisplayEnum
{
    public class PendingStateStringEnum : DisplayEnum<int>
    {
        public PendingStateStringEnum()
        {
            Add((int) PendingState.PendingActivation,
                ManagementStrings.PendingAssignment());
            Add((int) PendingState.PendingAuthentication,
                ManagementStrings.PendingRegistration());
            Add((int) PendingState.PendingCvdCreation,
                ManagementStrings.PendingCvdCreation());
            Add((int)PendingState.PendingRestore,
                ManagementStrings.PendingRestore());
            // No count check follows, so construction succeeds even if PendingState has members
            // without an entry here.
            Add((int)PendingState.PendingToken, ManagementStrings.PendingToken());
            Add((int)PendingState.PendingResolution, ManagementStrings.PendingResolution());
        }
    }
}
