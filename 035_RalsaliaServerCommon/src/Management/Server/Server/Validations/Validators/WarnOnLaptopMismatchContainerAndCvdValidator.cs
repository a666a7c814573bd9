/*
 * Warns when a Cvd is restored to a device whose laptop flag differs from the Cvd's, or when the
 * Cvd's laptop flag is unset. The prerequisites are the Cvd and device fetch flags. InnerValidate
 * checks only that the Cvd was extracted and then passes the Cvd and the device to ValidateCvd.
 * ValidateCvd returns either one problem or null, and its result goes to AddProblemIfExists.
 */
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators
{
    [Validation(ValidatorType.WarnOnLaptopDesktopRestoreMismatch),
    ValidationDescription(ValidationProblemCode.WarnOnLaptopDesktopRestoreMismatch)]
    public class WarnOnLaptopMismatchContainerAndCvdValidator : WarningValidator
    {
        protected override bool PrerequisitesNotMet(ValidationDataInfo validationData)
        {
            return FetchingUtils.IsFlagNotSet(validationData.FetchingResult, FetchingResult.CvdFetched)
                   || FetchingUtils.IsFlagNotSet(validationData.FetchingResult, FetchingResult.DeviceFetched);
        }

        protected override System.Collections.Generic.IList<ValidationProblem> InnerValidate(ValidationDataInfo validationData)
        {
            var validationProblem = new System.Collections.Generic.List<ValidationProblem>();
            if (CvdExtracted(validationData))
            {
                AddValidationProblem.AddProblemIfExists(validationProblem, ValidateCvd(validationData.Cvd, validationData.Device));
            }
            
            return validationProblem;
        }

        /// <summary>
        /// Returns null when both flags are set and equal.
        /// </summary>
        private ValidationProblem ValidateCvd(Pvd cvd, Container device)
        {
            //The device and the cvd differ in laptop type, or the cvd type is unknown
            if ((device.Laptop) != (cvd.Laptop.GetValueOrDefault()) || null == cvd.Laptop)
            {
                //An alert will be issued and the administrator can decide whether to restore the image or not
                var strTitleKey = device.Laptop ? "DeviceTypeMismatchCvdAndDeviceCvdDesktop" : "DeviceTypeMismatchCvdAndDeviceCvdLaptop";
                return new ValidationProblem
                {
                    Blocking = IsBlocking,
                    Code = ValidationProblemCode.WarnOnLaptopDesktopRestoreMismatch,
                    TitleKey = strTitleKey
                };
            }

            return null;
        }
    }
}
