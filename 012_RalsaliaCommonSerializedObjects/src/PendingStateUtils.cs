/*
 * Classifies a PendingState value: anything but NotPending counts as pending, and PendingRestore
 * is split off from the other pending states.
 */
namespace Ralsalia.Common.SerializedObjects
{
	public class PendingStateUtils
	{
		public static bool IsPending(PendingState state)
		{
			return state != PendingState.NotPending;
		}

		public static bool IsPendingRestore(PendingState state)
		{
			return state == PendingState.PendingRestore;
		}

		public static bool IsPendingForCvdAssignment(PendingState state)
		{
			// NotPending fails the first test, so only pending states other than PendingRestore
			// return true.
			return IsPending(state) && !IsPendingRestore(state);
		}
	}
}
