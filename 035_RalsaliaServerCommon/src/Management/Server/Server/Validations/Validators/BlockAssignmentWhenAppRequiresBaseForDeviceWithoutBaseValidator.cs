/*
 * Device counterpart of the CVD check: when app layers require a base layer and the assignment has
 * app layers but no base layer, it returns one problem carrying only the blocking flag and code.
 * Unlike the CVD version, it needs only the layers to be fetched.
 */
using System.Collections.Generic;

using Ralsalia.Common;
using Ralsalia.Management.Common;


namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators
{
	[ValidationDescription(ValidationProblemCode.BlockAssignmentWhenAppRequiresBaseForDeviceWithoutBaseTitle)]
	[Validation(ValidatorType.BlockOnDeviceAppLayerActionWithoutRequiredBaseLayer)]
	public class BlockAssignmentWhenAppRequiresBaseForDeviceWithoutBaseValidator : BlockingValidator
	{
		protected override bool PrerequisitesNotMet(ValidationDataInfo validationData)
		{
			return FetchingUtils.IsFlagNotSet(validationData.FetchingResult, FetchingResult.LayersFetched);
		}

		protected override IList<ValidationProblem> InnerValidate(ValidationDataInfo validationData)
		{
			if (!AppLayersRequireBaseLayer())
			{
				return NoProblems;
			}

			// Both conditions must hold, so assigning neither kind of layer passes here.
			if (AppLayersAssigned(validationData) && BaseLayerNotAssigned(validationData))
			{
				return new List<ValidationProblem>
				       {
				       	new ValidationProblem
				       		{
				       			Blocking = IsBlocking, Code = ValidationProblemCode.BlockAssignmentWhenAppRequiresBaseForDeviceWithoutBaseTitle,
				       		}
				       };
			}

			return NoProblems;
		}
	}
}
