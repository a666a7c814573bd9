/*
 * Blocks an assignment to a CVD when app layers are being assigned without a base layer while app
 * layers require one. It runs only once both layer and CVD data are fetched, and reports a single
 * blocking problem with a localized title.
 */
using System.Collections.Generic;

using Ralsalia.Common;
using Ralsalia.Management.Common;


namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators
{
	[ValidationDescription(ValidationProblemCode.BlockAssignmentWhenAppRequiresBaseForCvdWithoutBaseTitle)]
	[Validation(ValidatorType.BlockOnCvdAppLayerActionWithoutRequiredBaseLayer)]
	public class BlockAssignmentWhenAppRequiresBaseForCvdWithoutBaseValidator : BlockingValidator
	{
		protected override bool PrerequisitesNotMet(ValidationDataInfo validationData)
		{
			return FetchingUtils.IsFlagNotSet(validationData.FetchingResult, FetchingResult.LayersFetched) || FetchingUtils.IsFlagNotSet(validationData.FetchingResult, FetchingResult.CvdFetched);
		}

		protected override IList<ValidationProblem> InnerValidate(ValidationDataInfo validationData)
		{
			// When app layers do not need a base layer there is nothing to enforce, so no other
			// state is inspected.
			if (!AppLayersRequireBaseLayer())
			{
				return NoProblems;
			}

			// Both conditions must hold, so an assignment with no app layers passes even without a
			// base layer.
			if (AppLayersAssigned(validationData) && BaseLayerNotAssigned(validationData))
			{
				return new List<ValidationProblem>
				       {
				       	new ValidationProblem
				       		{
				       			Blocking = IsBlocking, Code = ValidationProblemCode.BlockAssignmentWhenAppRequiresBaseForCvdWithoutBaseTitle, Title = ManagementStrings.AssigningAppLayersWithoutAssigningBaseIsNotSupported()
				       		}
				       };
			}

			return NoProblems;
		}
	}
}
