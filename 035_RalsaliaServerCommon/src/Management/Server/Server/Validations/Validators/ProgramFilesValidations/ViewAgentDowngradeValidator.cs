/*
 * Blocks layer assignment when the Cvd's view agent compares as higher version with a different
 * upgrade code than the agent in the desired layers. The validator requests the Cvd and device
 * inventories and superimposes program files from the actual and desired layers together with
 * those inventories. It then reads the first agent from CvdProgramsList and NewLayersProgramList,
 * and does so only after SuperimposeProgramFiles has run. A missing agent on either side produces
 * no problem.
 */
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators.ProgramFilesValidations
{
	[Validation(ValidatorType.BlockOnViewAgentDowngradeInAssignLayersOperation)]
	[ValidationDescription(ValidationProblemCode.ViewAgentInstallStatusChange)]
	public class ViewAgentDowngradeValidator : ViewAgentValidatorBase
	{
		public override NeededDataFlags DataNeeded
		{
			get
			{
				// Adds both inventories to the inherited needs because both are passed to
				// SuperimposeProgramFiles.
				return base.DataNeeded
				       | NeededDataFlags.NeedCvdMachineInventory
				       | NeededDataFlags.NeedDeviceMachineInventory;
			}
		}

		protected override IList<ValidationProblem> InnerValidate(ValidationDataInfo validationData)
		{
			// A Cvd inventory that has no program list is passed as null, instead of as an
			// inventory with a null list.
			MachineInventory cvdMi = null;
			if (validationData.CvdMachineInventory != null
				&& validationData.CvdMachineInventory.AddRemovePrograms != null)
			{
				cvdMi = validationData.CvdMachineInventory;
			}

			SuperimposeProgramFiles(validationData.CvdActualBaseLayerMachineInventory,
			                        validationData.ActualAppLayersMachineInventories,
			                        validationData.DesiredBaseLayerMachineInventory,
			                        validationData.DesiredAppLayersMachineInventories,
			                        cvdMi,
			                        validationData.DeviceMachineInventory);

			// Both lists are read after the superimposition call above, so the order of these
			// steps matters.
			var cvdViewAgent = SafeGetInstalledViewAgent(CvdProgramsList);
			var desiredViewAgent = SafeGetInstalledViewAgent(NewLayersProgramList);

			// If either the cvd or the desired view agent is missing, this validator doesn't care.
			if (cvdViewAgent == null || desiredViewAgent == null)
			{
				return NoProblems;
			}

			// The Cvd agent is the receiver and the desired agent is the argument. When that call
			// returns true, the desired layers count as a downgrade.
			if (cvdViewAgent.HigherVersionDifferentUpgradeCode(desiredViewAgent))
			{
				return new List<ValidationProblem>
					{
						new ValidationProblem
							{
								// Both Title and Error are set; the error shows the Cvd version
								// first and the desired version second.
								Blocking = IsBlocking,
								Code = ValidationProblemCode.ViewAgentInstallStatusChange,
								Title = ManagementStrings.ViewAgentDowngrade(),
								Error = ManagementStrings.ViewAgentInstallStatusChangeError(cvdViewAgent.DisplayVersion, desiredViewAgent.DisplayVersion)
							}
					};
			}

			return NoProblems;
		}
	}
}
