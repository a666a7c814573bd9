/*
 * Blocks when the device already has a view agent, the desired layers also bring one, and the
 * device's agent fails the comparison against a fixed reference entry. The validator adds the
 * device inventory to the data it requests. It counts agents on the device and in the desired base
 * and app layers, then takes the device's first agent. The single problem it can raise carries
 * that agent's display version.
 */
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators.ProgramFilesValidations
{
	[Validation(ValidatorType.BlockOnViewAgentDeviceVersionUnsupported)]
	[ValidationDescription(ValidationProblemCode.ViewAgentDevice2011To2012Upgrade)]
	public class ViewAgentAntiqueVersionValidator : ViewAgentValidatorBase
	{
		/// <summary>
		/// The reference entry is compared through HigherVersionDifferentUpgradeCode; only its
		/// upgrade code and display version are set.
		/// </summary>
		protected static readonly AddRemoveProgram ViewAgent53 = new AddRemoveProgram
			{
				UpgradeCode = "710DA58F4974A0D4DA2D9060EA9C1BD9",
				DisplayVersion = "5.3.0"
			};

		public override NeededDataFlags DataNeeded
		{
			get
			{
				// Keeps the inherited needs and adds the device inventory, which InnerValidate
				// reads.
				return base.DataNeeded | NeededDataFlags.NeedDeviceMachineInventory;
			}
		}

		protected override IList<ValidationProblem> InnerValidate(ValidationDataInfo validationData)
		{
			MachineInventory deviceMachineInventory = validationData.DeviceMachineInventory;
			var newNumViewAgentOnDevice = SafeGetNumInstalledViewAgent(deviceMachineInventory);
			var newNumViewAgentInBaseLayer = SafeGetNumInstalledViewAgent(validationData.DesiredBaseLayerMachineInventory);
			var newNumViewAgentInAppLayers = SafeGetNumInstalledViewAgent(validationData.DesiredAppLayersMachineInventories);
			// Uses the same program list that the device count reads. So whenever the device count
			// is above zero, this is not null.
			var deviceViewAgent = (deviceMachineInventory == null)
			                      	? null
			                      	: SafeGetInstalledViewAgent(deviceMachineInventory.AddRemovePrograms);

			// Both the device and the desired layers must hold an agent. For example, device 1,
			// base 0 and apps 2 passes; device 0 and base 1 does not.
			if (ViewAgentWillBeManaged(newNumViewAgentOnDevice, newNumViewAgentInBaseLayer, newNumViewAgentInAppLayers))
			{
				if (IsUnsupportedVersion(deviceViewAgent))
				{
					return new List<ValidationProblem>{CreateProblem(deviceViewAgent)};
				}
			}

			return NoProblems;
		}

		private static bool ViewAgentWillBeManaged(int newNumViewAgentOnDevice, int newNumViewAgentInBaseLayer, int newNumViewAgentInAppLayers)
		{
			return newNumViewAgentOnDevice > 0 && newNumViewAgentInBaseLayer + newNumViewAgentInAppLayers > 0;
		}

		private static bool IsUnsupportedVersion(AddRemoveProgram deviceViewAgent)
		{
			// The reference entry is the receiver and the device agent is the argument, so the
			// comparison runs from the reference's side.
			return ViewAgent53.HigherVersionDifferentUpgradeCode(deviceViewAgent);
		}

		private ValidationProblem CreateProblem(AddRemoveProgram deviceViewAgent)
		{
			// The message argument is the device agent's display version, or "N/A" when none was
			// found.
			return new ValidationProblem
				{
					Blocking = IsBlocking, 
					Code = ValidationProblemCode.ViewAgentDevice2011To2012Upgrade,
					ErrorKey = "ViewAgentInstalledOnDeviceError",
					ErrorArugments = new[] {SafeGetDisplayVersion(deviceViewAgent)}
				};
		}
	}
}
