/*
 * Warns when the Cvd's EFS data is large, meaning more than 52428800 bytes (50 × 1024 × 1024) or
 * more than 100 files. Only the Cvd fetch flag is required. The warning's title is the
 * user-should-be-logged-in message.
 */
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators
{
	[Validation(ValidatorType.WarnOnLargeEfsSize),
	ValidationDescription(ValidationProblemCode.WarnOnLargeEfsSize)]
	public class WarnOnLargeEfsSize : WarningValidator
	{
		protected override bool PrerequisitesNotMet(ValidationDataInfo validationData)
		{
			return FetchingUtils.IsFlagNotSet(validationData.FetchingResult, FetchingResult.CvdFetched);
		}

		protected override System.Collections.Generic.IList<ValidationProblem> InnerValidate(ValidationDataInfo validationData)
		{
            var validationProblemLst = new System.Collections.Generic.List<ValidationProblem>();
			if (CvdExtracted(validationData))
                if (validationData.Cvd.PvdEfsByteCount > 52428800L || validationData.Cvd.PvdEfsFileCount > 100L)
					AddValidationProblem.AddProblemIfExists(validationProblemLst, new ValidationProblem
                    {
                        Blocking = IsBlocking,
                        Code = ValidationProblemCode.WarnOnLargeEfsSize,
                        Title = ManagementStrings.UserShouldBeLoggedInToTheMachine()
                    });
					
            // The list holds zero or one problem.
            return validationProblemLst;
		}
	}
}
