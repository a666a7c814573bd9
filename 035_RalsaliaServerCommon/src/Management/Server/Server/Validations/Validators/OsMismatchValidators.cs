/*
 * Three concrete restore-OS validators built on BlockOnOsMismatchOnRestoreBase. They differ only
 * in the OsFlow they ask about, the message they build and whether the problem blocks. The
 * full-restore check chooses its flow from the assignment's passive base layer setting. The
 * user-data-only check always uses RestoreUserData. The force-upload check uses ForceUpload and
 * overrides IsBlocking to false, so its problem is reported without blocking.
 */
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators
{
    /// <summary>
    /// Cannot restore a machine with an older OS than the container got
    /// </summary>
    [Validation(ValidatorType.BlockOnOsMismatchOnRestore)]
    public class BlockOnOsMismatchOldSourceOsOnRestore : BlockOnOsMismatchOnRestoreBase
    {
        /// <summary>
        /// With a passive base layer, OsFlow.RestoreAny is checked in place of RestoreFull.
        /// </summary>
        protected override OsFlow FlowToUse(ValidationDataInfo validationData)
        {
            // Reads AssignmentData on every call, so the flow can differ between validations of
            // the same validator instance.
            return validationData.AssignmentData.PassiveBaseLayer ? OsFlow.RestoreAny : OsFlow.RestoreFull;
        }

        protected override string ProblemDescription(string cvdOsVersion, string deviceOsVersion)
        {
            // The message says the operation is not supported for the pair, instead of describing
            // a plain mismatch.
            return ManagementStrings.OperationOnOSNotSupportedCvdAndDevice(cvdOsVersion, deviceOsVersion);
        }
    }

    [Validation(ValidatorType.BlockOnCvdDeviceOsMismatchUOnly)]
    [ValidationDescription(ValidationProblemCode.BlockOnCvdDeviceOsMismatchUOnly)]
    public class BlockOnUOnlyOsMismatchCvdAndContainer : BlockOnOsMismatchOnRestoreBase
    {
        protected override OsFlow FlowToUse(ValidationDataInfo validationData)
        {
            // The flow is fixed and does not depend on the validation data.
            return OsFlow.RestoreUserData;
        }

        protected override string ProblemDescription(string cvdOsVersion, string deviceOsVersion)
        {
            return ManagementStrings.OSMismatchCvdAndDevice(cvdOsVersion, deviceOsVersion);
        }
    }

    [Validation(ValidatorType.WarnOnCvdDeviceOsMismatchForceUpload)]
    [ValidationDescription(ValidationProblemCode.BlockOnCvdDeviceOsMismatchUOnly)] // No special enum for this warning at the moment
    public class WarnOnOsMismatchCvdAndContainerForceUpload : BlockOnOsMismatchOnRestoreBase
    {
        protected override OsFlow FlowToUse(ValidationDataInfo validationData)
        {
            // Uses the same mismatch message as the user-data-only check; only the flow and the
            // blocking flag differ.
            return OsFlow.ForceUpload;
        }

        protected override string ProblemDescription(string cvdOsVersion, string deviceOsVersion)
        {
            return ManagementStrings.OSMismatchCvdAndDevice(cvdOsVersion, deviceOsVersion);
        }

        /// <summary>
        /// Overrides the inherited flag, so the Blocking field of this validator's problem is false
        /// even though the class derives from the blocking base.
        /// </summary>
        public override bool IsBlocking
        {
            get { return false; }
        }
    }
}
