/*
 * Contract for assignment records tied to CVD assignment data and AssignBiFlags. It decides
 * whether one assignment should be cancelled, updates a list of assignments, and creates
 * remove-layer assignments, the last two within a Task.
 */
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Entities;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    public interface IAssignmentStore
    {
        bool ShouldAssignmentBeCancelled(Assignment assignment, AssignBiFlags assignmentFlags, ICvdAssignmentData cvdAssignment);
        void UpdateAssignmentAccordingToPreviousAssignmentType(IList<Assignment> assignments, ICvdAssignmentData cvdAssignmentData, AssignBiFlags assignmentFlags, Task task);
        /// <summary>
        /// pendingClone is passed through as a flag, and newLayersToRemove may be any enumerable.
        /// </summary>
        void CreateRemoveLayerAssignmentsIfNeeded(IEnumerable<BaseImage> newLayersToRemove, ICvdAssignmentData cvdAssignmentData, AssignBiFlags assignmentFlags, Task task, bool pendingClone);
    }
}
