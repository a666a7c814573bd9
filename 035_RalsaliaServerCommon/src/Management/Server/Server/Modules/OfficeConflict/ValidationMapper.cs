using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules.OfficeConflict
{
    /// <summary>
    /// Maps the office states of the removed layers, the added layers and the machine to a validation problem
    /// </summary>
    public class ValidationMapper : IValidationMapper
    {
        /// <summary>
        /// This function maps the office state to a validation problem or returns null if passed
        /// </summary>
        /// <param name="removedLayers">Office layers that will be removed from target machine</param>
        /// <param name="addedLayers">Office layers that will be added to target machine</param>
        /// <param name="machine">CVD managed Office products on the machine</param>
        /// <returns>Validation problem, or null if there is no conflict</returns>
        public ValidationProblem Validate(OfficeState removedLayers, OfficeState addedLayers, OfficeState machine)
        {
            // Fails if the machine and the added layers are both non-empty but differ. It also
            // fails if a version shared by the removed layers and the machine is not fully
            // re-added. Example: removed Office2007, added None, machine Office2007 gives shared
            // Office2007, which the added layers lack, so it fails.
            if (!IsNewState(addedLayers, machine) && !AssertRemoval(addedLayers, removedLayers, machine))
            {
                return null;
            }

            return SpawnInstallSharedComponents();
        }

        /// <summary>
        /// Receives the added layers. If either side is None, there is never a new state.
        /// </summary>
        private static bool IsNewState(OfficeState remainingLayers, OfficeState machine)
        {
            return !remainingLayers.Equals(machine) && StateNotNone(machine) && StateNotNone(remainingLayers);
        }

        private static bool AssertRemoval(OfficeState addedLayers, OfficeState removedLayers, OfficeState machine)
        {
            var shared = GetSharedState(removedLayers, machine);
            return StateNotNone(shared) && !ContainsState(addedLayers, shared);
        }

        /// <summary>
        /// True only when every flag in shared is also set in addedLayers. None added never
        /// contains anything.
        /// </summary>
        private static bool ContainsState(OfficeState addedLayers, OfficeState shared)
        {
            return StateNotNone(addedLayers) && (addedLayers | shared).Equals(addedLayers);
        }

        private static bool StateNotNone(OfficeState state)
        {
            return !state.Equals(OfficeState.None);
        }

        private static OfficeState GetSharedState(OfficeState removedLayers, OfficeState machine)
        {
            return machine & removedLayers;
        }

        /// <summary>
        /// Always SharedComponentsError and non-blocking. Callers then fill Error.
        /// </summary>
        private static ValidationProblem SpawnInstallSharedComponents()
        {
            return new ValidationProblem
                       {
                           Code = ValidationProblemCode.SharedComponentsError,
                           Blocking = false
                       };
        }
    }
}
