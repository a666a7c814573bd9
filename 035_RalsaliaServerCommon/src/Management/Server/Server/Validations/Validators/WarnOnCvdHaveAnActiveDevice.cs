/*
 * Warns that a CVD is active when its container is in the connected state. The check applies only
 * when CVD data was fetched. CvdExtracted, which is defined outside this class, must also hold
 * before the container is inspected. At most one CvdIsActive problem is added, and it carries this
 * validator's IsBlocking value.
 */
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators
{
    [Validation(ValidatorType.WarnOnCvdHaveAnActiveDevice)]
    [ValidationDescription(ValidationProblemCode.CvdIsActive)]
    public class WarnOnCvdHaveAnActiveDevice : WarningValidator
    {
        /// <summary>
        /// The validator is skipped unless the CvdFetched flag is set in FetchingResult.
        /// </summary>
        protected override bool PrerequisitesNotMet(ValidationDataInfo validationData)
        {
            return FetchingUtils.IsFlagNotSet(validationData.FetchingResult, FetchingResult.CvdFetched);
        }

        protected override IList<ValidationProblem> InnerValidate(ValidationDataInfo validationData)
        {
            IList<ValidationProblem> problems = new List<ValidationProblem>();
            if (CvdExtracted(validationData))
            {
                if (CvdHaveConnectedDevice(validationData))
                    AddValidationProblem.AddProblemIfExists(problems, new ValidationProblem
                                                                          {
                                                                              Blocking = IsBlocking,
                                                                              Code = ValidationProblemCode.CvdIsActive,
                                                                              Title = Ralsalia.Common.ManagementStrings.CvdIsActive()
                                                                          });
            }
            return problems;
        }

        private bool CvdHaveConnectedDevice(ValidationDataInfo validationData)
        {
            // A null container gives false, so no warning is raised. Attributes is compared with
            // Equals against ContainerState.Connected, so any other state also gives false.
            return validationData.Cvd.Container != null && validationData.Cvd.Container.Attributes.Equals(ContainerState.Connected);
        }
    }
}
