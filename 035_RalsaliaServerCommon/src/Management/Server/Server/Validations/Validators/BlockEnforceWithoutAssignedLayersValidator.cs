/*
 * Blocks an enforce action whose assignment leaves the target without a usable base. It passes
 * when a base layer is assigned, or when app layers are assigned and do not require a base, and
 * otherwise reports one blocking problem.
 */
using System.Collections.Generic;

using Ralsalia.Common;
using Ralsalia.Management.Common;


namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators
{
	[ValidationDescription(ValidationProblemCode.BlockEnforceWithoutAssignedLayersTitle)]
	[Validation(ValidatorType.BlockOnEnforceActionWithoutAssignedLayers)]
	public class BlockEnforceWithoutAssignedLayersValidator : BlockingValidator
	{
		protected override bool PrerequisitesNotMet(ValidationDataInfo validationData)
		{
			return (FetchingUtils.IsFlagNotSet(validationData.FetchingResult, FetchingResult.LayersFetched) || FetchingUtils.IsFlagNotSet(validationData.FetchingResult, FetchingResult.CvdFetched));
		}

		protected override IList<ValidationProblem> InnerValidate(ValidationDataInfo validationData)
		{
			if (BaseLayerAssigned(validationData))
			{
				return NoProblems;
			}

			// Example: no base layer, app layers assigned and app layers requiring a base falls
			// through to the problem below, and so does an assignment with no layers at all.
			if (!AppLayersRequireBaseLayer() && AppLayersAssigned(validationData))
			{
				return NoProblems;
			}

			return new List<ValidationProblem>
			       {
			       	new ValidationProblem
			       		{Blocking = IsBlocking, Code = ValidationProblemCode.BlockEnforceWithoutAssignedLayersTitle, Title = ManagementStrings.NoBaseLayerWasAssigned()}
			       };
		}
	}
}
