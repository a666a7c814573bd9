/*
 * Checks USMT availability for a restore. The target OS is the device OS of the first Info entry.
 * PrerequisitesNotMet rejects null or empty Info, and it also rejects the case where the
 * DeviceFetched flag is missing from that entry's FetchingResult.
 */
using System.Linq;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using OSVersion = Ralsalia.Common.SerializedObjects.OSVersion;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators
{
    [Validation(ValidatorType.BlockOnUsmtInRestoreDoesntExist)]
    public class UsmtRestoreValidator : UsmtExistValidator
    {
        protected override OSVersion TargetOsVersion(ValidationDataOut validationData)
        {
            // The device's OSVersion is cast to the enum that the base class passes to the USMT
            // store.
            return (OSVersion)validationData.Info.First().Device.OSVersion;
        }

        protected override bool PrerequisitesNotMet(ValidationDataOut validationData)
        {
            return validationData.Info == null ||
                   !validationData.Info.Any() ||
                   FetchingUtils.IsFlagNotSet(validationData.Info.First().FetchingResult, FetchingResult.DeviceFetched);
        }
    }
}
