/*
 * Blocks a restore when the Cvd's OS is 64-bit and the device's OS is 32-bit. PrerequisitesNotMet
 * requires both the Cvd and device fetch flags. InnerValidate then confirms that both were
 * extracted and tests the bitness of each side. It returns at most one problem, whose title names
 * both OS versions.
 */
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators
{
    /// <summary>
    /// The description code is the same one that BlockOnOsMismatchOnRestoreBase and its subclasses
    /// use, so these validators share one problem code.
    /// </summary>
    [ValidationDescription(ValidationProblemCode.BlockOnCvdDeviceOsMismatchUOnly)]
    [Validation(ValidatorType.BlockOnCvdx64Tox86ContainerOnRestore)]
    public class BlockOnCvdx64Tox86ContainerOnRestore : BlockingValidator
    {
        protected override bool PrerequisitesNotMet(ValidationDataInfo validationData)
        {
            // Either fetch flag missing is enough to skip validation, because the check reads both
            // validationData.Cvd and validationData.Device.
            return FetchingUtils.IsFlagNotSet(validationData.FetchingResult, FetchingResult.CvdFetched)
                || FetchingUtils.IsFlagNotSet(validationData.FetchingResult, FetchingResult.DeviceFetched);
        }

        protected override System.Collections.Generic.IList<ValidationProblem> InnerValidate(ValidationDataInfo validationData)
        {
            var validationProblemLst = new System.Collections.Generic.List<ValidationProblem>();
            // Only an x64 Cvd with an x86 device is reported. An x86 Cvd on an x64 device, or two
            // OSes of the same bitness, leaves the list empty.
            if (DeviceExtracted(validationData) && CvdExtracted(validationData) && OsVersionUtils.IsOs64Bit((OSVersion)validationData.Cvd.OSVersion) && OsVersionUtils.IsOs32Bit((OSVersion)validationData.Device.OSVersion))
            {
                // The Cvd version is passed first and the device version second, matching the
                // order of the OSMismatchCvdAndDevice arguments.
                string problemDescription = ManagementStrings.OSMismatchCvdAndDevice(OsDisplayEnum.ToString(validationData.Cvd.OSVersion), OsDisplayEnum.ToString(validationData.Device.OSVersion));

                AddValidationProblem.AddProblemIfExists(validationProblemLst, new ValidationProblem
                    {
                        Blocking = IsBlocking,
                        Code = ValidationProblemCode.BlockOnCvdDeviceOsMismatchUOnly,
                        Title = problemDescription
                    });
            }
            // The list is empty when the condition above is false.
            return validationProblemLst;
        }
    }
}
