/*
 * Lists pending reasons with explicit values, with NotPending at 0 as the default and
 * PendingProvisioning at 8.
 */
namespace Ralsalia.Common.SerializedObjects
{
    public enum PendingState
    {
        NotPending = 0,
        PendingActivation = 1,
        PendingRestore = 2,
        PendingAuthentication = 3,
        PendingCvdCreation = 4,
        PendingToken = 5,
        PendingResolution = 6,
        PendingAssignment = 7,
        PendingProvisioning = 8
    }
}
