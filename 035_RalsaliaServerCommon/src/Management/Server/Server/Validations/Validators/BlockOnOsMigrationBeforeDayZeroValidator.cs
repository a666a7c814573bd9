/*
 * Blocks an OS migration on a CVD whose MachineVersion still equals ImageVersion.DefaultVersion or
 * ImageVersion.ZeroVersion, reporting one blocking problem with a localized title. It needs only
 * the CVD to be fetched.
 */
using System.Collections.Generic;

using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;


namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators
{
	[Validation(ValidatorType.BlockOnOsMigrationBeforeDayZero)]
	[ValidationDescription(ValidationProblemCode.BlockOnOsMigrationBeforeDayZeroTitle)]
	public class BlockOnOsMigrationBeforeDayZeroValidator : BlockingValidator
	{
		protected override bool PrerequisitesNotMet(ValidationDataInfo validationData)
		{
			return FetchingUtils.IsFlagNotSet(validationData.FetchingResult, FetchingResult.CvdFetched);
		}

		protected override IList<ValidationProblem> InnerValidate(ValidationDataInfo validationData)
		{
			// Cvd is dereferenced without a null check, so this depends on the CvdFetched
			// prerequisite; matching uses ImageVersion's own Equals.
			if (validationData.Cvd.MachineVersion.Equals(ImageVersion.DefaultVersion) || validationData.Cvd.MachineVersion.Equals(ImageVersion.ZeroVersion))
			{
				return new List<ValidationProblem>
				       {
				       	new ValidationProblem {Blocking = IsBlocking, Code = ValidationProblemCode.BlockOnOsMigrationBeforeDayZeroTitle, Title = ManagementStrings.UnableToPerformOsMigration()}
				       };
			}

			return NoProblems;
		}
	}
}
