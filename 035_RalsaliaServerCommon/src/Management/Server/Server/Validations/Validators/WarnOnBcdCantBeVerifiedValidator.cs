/*
 * Warns when the desired base image's BcdReady value is 0. It requires layers to be fetched and a
 * base layer assigned, which InnerValidate relies on when it reads DesiredBaseImage directly.
 */
using System.Collections.Generic;

using Ralsalia.Management.Common;


namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators
{
	[ValidationDescription(ValidationProblemCode.WarnOnBcdCantBeVerifiedTitle)]
	[Validation(ValidatorType.WarnOnBiBcdCantBeVerified)]
	public class WarnOnBcdCantBeVerifiedValidator : WarningValidator
	{
		protected override bool PrerequisitesNotMet(ValidationDataInfo validationData)
		{
			return FetchingUtils.IsFlagNotSet(validationData.FetchingResult, FetchingResult.LayersFetched) || BaseLayerNotAssigned(validationData);
		}

		protected override IList<ValidationProblem> InnerValidate(ValidationDataInfo validationData)
		{
			// Any other BcdReady value passes here; the value 2 is handled by
			// BlockOnBiBcdNotReadyValidator instead.
			if (validationData.AssignmentData.DesiredBaseImage.BcdReady == 0)
			{
				return new List<ValidationProblem>
				       {
				       	new ValidationProblem {Blocking = IsBlocking, Code = ValidationProblemCode.WarnOnBcdCantBeVerifiedTitle}
				       };
			}

			return NoProblems;
		}
	}
}
