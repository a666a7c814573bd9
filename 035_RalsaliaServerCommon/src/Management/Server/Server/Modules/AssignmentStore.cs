using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    /// <summary>
    /// The layer assignments a new assignment of a CVD leads to: an open assignment it replaces
    /// (the base layer's, where a base layer is assigned, or one of the same layer) is cancelled,
    /// its assignments carry its download-only, migration and provisioning marks, and each layer
    /// it removes that the CVD has gets a remove-layer assignment (pending the copy of the layers
    /// to the CVD's volume where that is pending).
    /// </summary>
    public class AssignmentStore : IAssignmentStore
    {
        private readonly IDatabaseEnvironment environment;

        public AssignmentStore(IDatabaseEnvironment environment)
        {
            this.environment = environment;
        }

        private static AssignmentType Marks(AssignBiFlags assignmentFlags)
        {
            AssignmentType marks = AssignmentType.None;
            if (assignmentFlags.DownloadOnly)
            {
                marks |= AssignmentType.DownloadOnly;
            }
            if (assignmentFlags.Migrate)
            {
                marks |= AssignmentType.Migration;
            }
            if (assignmentFlags.Provisioning)
            {
                marks |= AssignmentType.DeviceProvisioning;
            }
            return marks;
        }

        public bool ShouldAssignmentBeCancelled(Assignment assignment, AssignBiFlags assignmentFlags, ICvdAssignmentData cvdAssignment)
        {
            if (assignment.IsFinalStatus)
            {
                return false;
            }
            if ((assignment.AssignmentType & AssignmentType.BaseLayer) != 0)
            {
                return !cvdAssignment.PassiveBaseLayer;
            }
            return cvdAssignment.EffectiveAddedLayers.Concat(cvdAssignment.EffectiveRemovedLayers).Any(layer => layer.ID == assignment.BaseImage.ID);
        }

        public void UpdateAssignmentAccordingToPreviousAssignmentType(IList<Assignment> assignments, ICvdAssignmentData cvdAssignmentData,
                                                                     AssignBiFlags assignmentFlags, Task task)
        {
            AssignmentType marks = Marks(assignmentFlags);
            environment.Storage.RunUpdate(s =>
            {
                foreach (Assignment assignment in assignments)
                {
                    assignment.AssignmentType |= marks;
                    assignment.Task = task;
                    s.Update(assignment);
                }
            });
        }

        public void CreateRemoveLayerAssignmentsIfNeeded(IEnumerable<BaseImage> newLayersToRemove, ICvdAssignmentData cvdAssignmentData,
                                                         AssignBiFlags assignmentFlags, Task task, bool pendingClone)
        {
            var layers = newLayersToRemove.Where(layer => cvdAssignmentData.EffectiveRemovedLayers.Any(removed => removed.ID == layer.ID)).ToList();
            if (layers.Count == 0)
            {
                return;
            }
            AssignmentStatus status = pendingClone ? AssignmentStatus.PendingBiCopy : AssignmentStatus.Pending;
            AssignmentType type = AssignmentType.RemoveAppLayer | Marks(assignmentFlags);
            environment.Storage.RunUpdate(s =>
            {
                foreach (BaseImage layer in layers)
                {
                    environment.ManagementStorageOperations.CreateAssignment(s, cvdAssignmentData.Cvd, layer, task, status, type);
                }
            });
        }
    }
}
