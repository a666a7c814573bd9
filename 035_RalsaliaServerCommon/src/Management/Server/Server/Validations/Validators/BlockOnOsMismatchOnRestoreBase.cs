/*
 * A shared template for checking the Cvd's OS against the device's OS. Subclasses choose the
 * OsFlow and the message text, and this base does the rest. After both fetch flags are confirmed,
 * InnerValidate casts both OS values and asks ManagementEnvironment.OsFlowUtils whether the chosen
 * flow permits that pair. If it does not, one problem is added. Every subclass's problem carries
 * the same BlockOnCvdDeviceOsMismatchUOnly code, and its blocking flag follows the subclass's
 * IsBlocking.
 */
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators
{
    [ValidationDescription(ValidationProblemCode.BlockOnCvdDeviceOsMismatchUOnly)]
    public abstract class BlockOnOsMismatchOnRestoreBase : BlockingValidator
    {
        /// <summary>
        /// Called once per validation with the full data, so a subclass can choose the flow from
        /// assignment settings.
        /// </summary>
        protected abstract OsFlow FlowToUse(ValidationDataInfo validationData);
        /// <summary>
        /// Receives the display strings in Cvd-then-device order.
        /// </summary>
        protected abstract string ProblemDescription(string cvdOsVersion, string deviceOsVersion);

        protected override bool PrerequisitesNotMet(ValidationDataInfo validationData)
        {
            return FetchingUtils.IsFlagNotSet(validationData.FetchingResult, FetchingResult.CvdFetched)
                   || FetchingUtils.IsFlagNotSet(validationData.FetchingResult, FetchingResult.DeviceFetched);
        }

        protected override IList<ValidationProblem> InnerValidate(ValidationDataInfo validationData)
        {
            var validationProblemLst = new List<ValidationProblem>();
            // If either side was not extracted, nothing is compared and the result is an empty
            // list.
            if (DeviceExtracted(validationData) && CvdExtracted(validationData))
            {
                var deviceOsVersion = (OSVersion)validationData.Device.OSVersion;
                var cvdOsVersion = (OSVersion)validationData.Cvd.OSVersion;

                // IsAllowed receives the device version before the Cvd version, the reverse of the
                // order used by ProblemDescription below.
                if (!ManagementEnvironment.OsFlowUtils.IsAllowed(FlowToUse(validationData), deviceOsVersion, cvdOsVersion))
                {
                    // Only called when the flow is refused, so the message text is built only for
                    // a real problem.
                    string problemDescription = ProblemDescription(OsDisplayEnum.ToString(validationData.Cvd.OSVersion), OsDisplayEnum.ToString(validationData.Device.OSVersion));

                    AddValidationProblem.AddProblemIfExists(validationProblemLst, new ValidationProblem
                        {
                            Blocking = IsBlocking,
                            Code = ValidationProblemCode.BlockOnCvdDeviceOsMismatchUOnly,
                            Title = problemDescription
                        });
                }
            }

            // The list holds zero or one problem.
            return validationProblemLst;
        }
    }
}
