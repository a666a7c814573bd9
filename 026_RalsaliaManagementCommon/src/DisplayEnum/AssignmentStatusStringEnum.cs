/*
 * Maps each AssignmentStatus value, cast to int, to its label from ManagementStrings. The whole
 * mapping is filled in the constructor through the inherited Add, so every instance starts with
 * the same ten entries.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Common.DisplayEnum
{
	/// <summary>
	/// A display string enum represents for each Enum value it's DisplayString.
	/// </summary>
	[Serializable]
	public class AssignmentStatusStringEnum : DisplayEnum<int>
	{
		public AssignmentStatusStringEnum()
		{
			Add((int) AssignmentStatus.Blocked, ManagementStrings.Blocked());
			Add((int) AssignmentStatus.Cancelled, ManagementStrings.Canceled());
			Add((int) AssignmentStatus.Committing, ManagementStrings.Committing());
			Add((int) AssignmentStatus.Done, ManagementStrings.Done());
			Add((int) AssignmentStatus.Downloading, ManagementStrings.Downloading());
			Add((int) AssignmentStatus.Pending, ManagementStrings.Pending());
			Add((int) AssignmentStatus.PendingBiCopy, ManagementStrings.PendingLayerCopy());
			Add((int) AssignmentStatus.Rejected, ManagementStrings.Rejected());
			Add((int) AssignmentStatus.Throttled, ManagementStrings.Throttled());
            Add((int)AssignmentStatus.Total, ManagementStrings.Total());

			// Only counts are compared. The constructor throws ArgumentException when the number
			// of AssignmentStatus members reported by Enum.GetValues differs from Values.Count
			// after the ten Add calls. It does not confirm which members were added.
			if (Enum.GetValues(typeof(AssignmentStatus)).Length != Values.Count)
				throw new ArgumentException("One of AssignmentStatus enum name was not assigned");
		}
	}
}
