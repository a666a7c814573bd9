/*
 * Warns when the Cvd was fetched and extracted but has no MinimalSetTime value. Only the Cvd fetch
 * flag is required. The problem carries only its code and the blocking flag.
 */
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators
{
	[Validation(ValidatorType.WarnOnMissingDynamicMinimalSet),
	ValidationDescription(ValidationProblemCode.WarnOnMissingDynamicMinimalSet)]
	public class WarnOnNoDynamicMinimalSet : WarningValidator
	{
		protected override bool PrerequisitesNotMet(ValidationDataInfo validationData)
		{
			return FetchingUtils.IsFlagNotSet(validationData.FetchingResult, FetchingResult.CvdFetched);
		}

		protected override IList<ValidationProblem> InnerValidate(ValidationDataInfo validationData)
		{
            var validationProblemLst = new List<ValidationProblem>();
			if (CvdExtracted(validationData))
                if (!validationData.Cvd.MinimalSetTime.HasValue)
	                AddValidationProblem.AddProblemIfExists(validationProblemLst, new ValidationProblem
	                                                                                  {
	                                                                                      Blocking = IsBlocking,
						                                                                  Code = ValidationProblemCode.WarnOnMissingDynamicMinimalSet
														                              });

            // The list holds zero or one problem.
            return validationProblemLst;
		}
	}
}
