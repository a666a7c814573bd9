/*
 * Blocks layer assignment when it would install or uninstall the view agent relative to the Cvd.
 * The validator superimposes program files from the actual and desired layers plus the Cvd and
 * device inventories. It then takes the first agent from the Cvd list, the old layers list and the
 * new layers list. An install is reported when the Cvd has no agent and the desired layers have
 * one. An uninstall is reported when the Cvd and the old layers have one and the desired layers do
 * not.
 */
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Management.Server.Server.Modules;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators.ProgramFilesValidations
{
	[Validation(ValidatorType.BlockOnViewAgentInstallStatusChangeInAssignLayersOperation)]
	[ValidationDescription(ValidationProblemCode.ViewAgentInstallStatusChangeInAssignLayersOperation)]
	public class ViewAgentInstallStatusChangeValidator : ViewAgentValidatorBase
	{
	    /// <summary>
	    /// Uses ProgramFilesValidator's default superimposer.
	    /// </summary>
	    public ViewAgentInstallStatusChangeValidator()
	    { }

	    /// <summary>
	    /// Protected so a subclass such as the migration variant can supply its own superimposer.
	    /// </summary>
	    protected ViewAgentInstallStatusChangeValidator(ISuperImposer superImposer)
	        : base(superImposer)
	    {}

        public override NeededDataFlags DataNeeded
        {
            get
            {
                // Both inventories are requested because they are passed to
                // SuperimposeProgramFiles.
                return base.DataNeeded
                     | NeededDataFlags.NeedCvdMachineInventory
                     | NeededDataFlags.NeedDeviceMachineInventory;
            }
        }

        protected override IList<ValidationProblem> InnerValidate(ValidationDataInfo validationData)
        {
            // Passes CvdMachineInventory unchanged, even when its program list is null.
            SuperimposeProgramFiles(validationData.CvdActualBaseLayerMachineInventory,
                                    validationData.ActualAppLayersMachineInventories,
                                    validationData.DesiredBaseLayerMachineInventory,
                                    validationData.DesiredAppLayersMachineInventories,
                                    validationData.CvdMachineInventory,
                                    validationData.DeviceMachineInventory);

            // All three lists are read after the superimposition call above.
            var cvdViewAgent = SafeGetInstalledViewAgent(CvdProgramsList);
            var oldManagedViewAgent = SafeGetInstalledViewAgent(OldLayersProgramList);
            var desiredViewAgent = SafeGetInstalledViewAgent(NewLayersProgramList);

            // if (desired is nil AND old managed exists AND cvd exists) then (install state change)
            // if (desired exists AND cvd doesn't exist) then (install state change)
            if (ViewAgentWillBeInstalled(desiredViewAgent, cvdViewAgent)
                || ViewAgentWillBeUnInstalled(desiredViewAgent, oldManagedViewAgent, cvdViewAgent))
            {
                return new List<ValidationProblem>
					{
						new ValidationProblem
						{
							Blocking = IsBlocking,
							Code = ValidationProblemCode.ViewAgentInstallStatusChangeInAssignLayersOperation,
							ErrorKey = "ViewAgentInstallStatusChangeError",
							ErrorArugments = new[] { SafeGetDisplayVersion(cvdViewAgent), SafeGetDisplayVersion(desiredViewAgent) }
						}
					};
            }

            return NoProblems;
        }

        private static bool ViewAgentWillBeUnInstalled(AddRemoveProgram desiredViewAgent, AddRemoveProgram oldManagedViewAgent, AddRemoveProgram targetViewAgent)
        {
            // The Cvd agent arrives as targetViewAgent. All three conditions must hold.
            return targetViewAgent != null && oldManagedViewAgent != null && desiredViewAgent == null;
        }

        private static bool ViewAgentWillBeInstalled(AddRemoveProgram desiredViewAgent, AddRemoveProgram targetViewAgent)
        {
            // Whether the old layers held an agent does not matter for an install.
            return targetViewAgent == null && desiredViewAgent != null;
        }
	}
}
