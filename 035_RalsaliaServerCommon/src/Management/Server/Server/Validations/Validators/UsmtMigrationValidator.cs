/*
 * Checks USMT availability for a migration. The target OS is the desired base image OS of the
 * first Info entry. PrerequisitesNotMet covers null or empty Info and a missing base image, which
 * are exactly the accesses TargetOsVersion makes.
 */
using System.Linq;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using OSVersion = Ralsalia.Common.SerializedObjects.OSVersion;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators
{
    [Validation(ValidatorType.BlockOnUsmtInMigrationDoesntExist)]
    public class UsmtMigrationValidator : UsmtExistValidator
    {
        protected override OSVersion TargetOsVersion(ValidationDataOut validationData)
        {
            // The base image stores OsVersion as a number, so it is cast back to the enum.
            return (OSVersion)validationData.Info.First().AssignmentData.DesiredBaseImage.OsVersion;
        }

        protected override bool PrerequisitesNotMet(ValidationDataOut validationData)
        {
            return validationData.Info == null ||
                   !validationData.Info.Any() ||
                   validationData.Info.First().AssignmentData.DesiredBaseImage == null;
        }
    }
}
