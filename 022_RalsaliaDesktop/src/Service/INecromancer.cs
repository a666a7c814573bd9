/*
 * Declares ApplyDelta for a commit operation using an IRegistryPrep, plus five parameterless
 * schedulers for rebase, machine, restore-user, image and migration changes.
 */
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Service
{
    public interface INecromancer
    {
        void ApplyDelta(CommitOperation operation, IRegistryPrep registryPrep);
        void ScheduleRebaseChange();
        void ScheduleMachineChange();
        void ScheduleRestoreUserChange();
        void ScheduleImageChange();
        void ScheduleMigrationChange();
    }
}
