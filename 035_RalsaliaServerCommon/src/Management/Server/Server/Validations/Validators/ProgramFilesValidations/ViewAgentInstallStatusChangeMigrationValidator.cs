/*
 * The migration variant of the install status change check. It runs the same logic but is built
 * with a MayflowerSuperImposer and drops the Cvd and device inventory needs.
 */
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Management.Server.Server.Modules;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators.ProgramFilesValidations
{
    [Validation(ValidatorType.BlockOnViewAgentInstallStatusChangeInMigrationOperation)]
    public class ViewAgentInstallStatusChangeMigrationValidator : ViewAgentInstallStatusChangeValidator
    {
        /// <summary>
        /// Passes a MayflowerSuperImposer to the parent's protected constructor in place of the
        /// default one.
        /// </summary>
        public ViewAgentInstallStatusChangeMigrationValidator()
            : base(new MayflowerSuperImposer())
        {}

        public override NeededDataFlags DataNeeded
        {
            get
            {
                // Clears exactly the two bits that the parent adds and keeps every other inherited
                // need.
                return base.DataNeeded 
                    & ~NeededDataFlags.NeedCvdMachineInventory 
                    & ~NeededDataFlags.NeedDeviceMachineInventory;
            }
        }
    }
}
