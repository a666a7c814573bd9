/*
 * Blocks when the view agent moves entirely from the base layer to the app layers or back. The old
 * counts come from the Cvd's actual base and app layer inventories, and the new counts come from
 * the desired ones. Both directions share UserFlowChangeFromAtoB, with the arguments reordered for
 * each direction. The problem carries only the code and the blocking flag.
 */
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators.ProgramFilesValidations
{
	[Validation(ValidatorType.BlockOnViewAgentUserFlowChange)]
	[ValidationDescription(ValidationProblemCode.ViewAgentUserFlowChange)]
	public class ViewAgentUserFlowChangeValidator : ViewAgentValidatorBase
	{
		protected override IList<ValidationProblem> InnerValidate(ValidationDataInfo validationData)
		{
			var oldNumViewAgentInBaseLayer = SafeGetNumInstalledViewAgent(validationData.CvdActualBaseLayerMachineInventory);
			var oldNumViewAgentInAppLayers = SafeGetNumInstalledViewAgent(validationData.ActualAppLayersMachineInventories);
			var newNumViewAgentInBaseLayer = SafeGetNumInstalledViewAgent(validationData.DesiredBaseLayerMachineInventory);
			var newNumViewAgentInAppLayers = SafeGetNumInstalledViewAgent(validationData.DesiredAppLayersMachineInventories);

			// A problem is raised if the agent leaves either kind of layer for the other.
			if (UserFlowChangingFromBaseToApp(oldNumViewAgentInBaseLayer, oldNumViewAgentInAppLayers, newNumViewAgentInBaseLayer, newNumViewAgentInAppLayers)
				|| UserFlowChangingFromAppToBase(oldNumViewAgentInBaseLayer, oldNumViewAgentInAppLayers, newNumViewAgentInBaseLayer, newNumViewAgentInAppLayers))
			{
				return new List<ValidationProblem> 
				{ 
					new ValidationProblem
					{
						Blocking = IsBlocking,
						Code = ValidationProblemCode.ViewAgentUserFlowChange
					} 
				};
			}

			return NoProblems;
		}

		private bool UserFlowChangingFromAppToBase(int oldNumViewAgentInBaseLayer, int oldNumViewAgentInAppLayers, int newNumViewAgentInBaseLayer, int newNumViewAgentInAppLayers)
		{
			// Passes the app counts as side A and the base counts as side B.
			return UserFlowChangeFromAtoB(oldNumViewAgentInAppLayers, oldNumViewAgentInBaseLayer, newNumViewAgentInAppLayers, newNumViewAgentInBaseLayer);
		}

		private bool UserFlowChangingFromBaseToApp(int oldNumViewAgentInBaseLayer, int oldNumViewAgentInAppLayers, int newNumViewAgentInBaseLayer, int newNumViewAgentInAppLayers)
		{
			return UserFlowChangeFromAtoB(oldNumViewAgentInBaseLayer, oldNumViewAgentInAppLayers, newNumViewAgentInBaseLayer, newNumViewAgentInAppLayers);
		}

		private static bool UserFlowChangeFromAtoB(int oldNumViewAgentInA, int oldNumViewAgentInB, int newNumViewAgentInA, int newNumViewAgentInB)
		{
			// For example, old base 1, old apps 0, new base 0 and new apps 2 is a change. Old base
			// 1 with old apps 1 is never a change, because the agent was already on both sides.
			return oldNumViewAgentInA > 0 && oldNumViewAgentInB == 0 && newNumViewAgentInA == 0 && newNumViewAgentInB > 0;
		}
	}
}
