/*
 * Enumerates the validator kinds that IValidationSmith takes to build validators. Members have no
 * explicit values, so each takes its position counting from zero. Inserting, removing or
 * reordering a member shifts the number of every later member. That matters wherever these numbers
 * are stored, compared or sent rather than the names. Most names begin with Block, Warn or
 * AlwaysWarn, but the prefix is only part of the name and carries no value.
 */
namespace Ralsalia.Server.Common.Management.Server.Server.Validations.Validators
{
    public enum ValidatorType
    {
        /// <summary>
        /// Implicit value 0, and each following member is one higher.
        /// </summary>
        BlockOnPendingRenames,
        BlockOnPendingBoot,
        BlockOnLayerUnsupportedOsActions,
        BlockOnImageManagementUnsupportedOsActions,
        BlockOnCvdAppLayerActionWithoutRequiredBaseLayer,
        BlockOnDeviceAppLayerActionWithoutRequiredBaseLayer,
        BlockOnDeviceLayersDriveMismatch,
        BlockOnDeviceCvdDriveMismatch,
        BlockOnBiContainsNonSystemDrives,
        BlockOnDeviceLayersOsMismatch,
        BlockOnOsMismatchOnRestore,
        BlockOnEnforceActionWithoutAssignedLayers,
        BlockOnViewAgentDowngradeInAssignLayersOperation,
        BlockOnMultipleViewAgentsInAssignLayersOperation,
        BlockOnViewAgentInstallStatusChangeInAssignLayersOperation,
        BlockOnViewAgentInstallStatusChangeInMigrationOperation,
        BlockOnViewAgentUserFlowChange,
        BlockOnViewAgentDeviceVersionUnsupported,
        BlockOnViewAgentInMigrationOperation,
        BlockOnKasperskyDeploymentInCentralizeEndpointOperation,
        BlockOnKasperskyDeploymentInAssignLayersOperation,
        BlockOnKasperskyDeploymentInMigrationOperation,
        BlockOnDomainCredentialProblems,
        BlockOnDomainInfoProblems,
        BlockOnSuppliedDomainCredentialProblems,
        BlockOnUsmtInMigrationDoesntExist,
        BlockOnUsmtInRestoreDoesntExist,
        BlockMigrationOnUnsupportedDeviceOsAction,
        BlockProvisioningUnsupportedLayerOs,
        BlockOnBaseAppLayersOsMismatch,
        BlockOnCvdBaseLayerOsMismatch,
        BlockOnOsMigrationBeforeDayZero,
        BlockOnBiBcdNotReady,
        BlockOnFailedToReadDataFromDatabase,
        BlockOnLackOfBitsOnGpt,
        /// <summary>
        /// By position this member is 35: it sits 35 members after BlockOnPendingRenames at 0.
        /// </summary>
        BlockOn64NotSupported,
        BlockOnImageManagementOnlyPolicy,
        BlockOnWin8DowngradeWithSecureBoot,
        BlockOnWin8DowngradeWithSecureBootInProvisioning,
        BlockOnCvdDeviceOsMismatchUOnly,
        BlockOnCvdx64Tox86ContainerOnRestore,
        BlockOnTargetDoesNotSupportProvisioning,
        BlockOnUnsupportedOfficeDelivery,
        BlockOnOfficeBitnessConflict,
        BlockOnOfficeBitnessConflictMigration,
        BlockOnOfficeBitnessConflictDayZero,
        BlockOnOsNotSupportedByBiLess,
        AlwaysWarnOnCvdMachineInventoryMissing,
        AlwaysWarnOnCvdMachineInventoryFailedFetch,
        AlwaysWarnOnLayersMachineInventoryFailedFetch,
        WarnOnNoProfilesExist,
        WarnOnNoProfilesExistNonContainerAction,
        WarnOnAbandonedProfiles,
        WarnOnDevicePath,
        WarnOnErroneousHardware,
        WarnOnDeviceBaseLayerLaptopMismatch,
        WarnOnLaptopDesktopRestoreMismatch,
        WarnOnBiBcdCantBeVerified,
        WarnOnMissingDeviceDriver,
        WarnOnMissingDeviceDriverForRestore,
        WarnOnNoEfsCertificates,
        WarnOnInvalidEfsCertificates,
        WarnOnLargeEfsSize,
        WarnOnMissingDynamicMinimalSet,
        WarnOnNotEnoughDiskSpace,
        WarnOnMissingBaseLayerDriverBundle,
        WarnOnCvdDeviceOsMismatchForceUpload,
        WarnOnCvdHaveAnActiveDevice,
        WarnOnDeviceDrivesWillNotBeProvisioned,
        WarnOnWindows8WindowsIdChangeInRebase,
        WarnOnWindows81Update1Downgrade,
        WarnOnWindows81Update1DowngradeInCentralization,
        WarnOnOfficeConflict,
        WarnOnOfficeConflictMigration,
        /// <summary>
        /// Six consecutive members, 74 through 79, carry the NoAppLayerSupport attribute. An
        /// attribute on an enum field leaves its numeric value unchanged, and reading it requires
        /// reflection over the field.
        /// </summary>
        [NoAppLayerSupport]
        WarnOnDotNetDowngradeInCentralizeEndpointOperation,
        [NoAppLayerSupport]
        WarnOnDotNetDowngradeInAssignLayersOperation,
        [NoAppLayerSupport]
        WarnOnDotNetDowngradeInMigrationOperation,
        [NoAppLayerSupport]
        WarnOnCvdLayersSecurityProductsCheck,
        [NoAppLayerSupport]
        WarnOnDeviceLayersSecurityProductsCheck,
        [NoAppLayerSupport]
        WarnOnBaseAppLayersSecurityProductsCheck,
        /// <summary>
        /// The attributed group ends here, and numbering simply continues, so this member is 80.
        /// </summary>
        BlockOnNotEnoughSpaceForRePartitioning,
        WinPeEnoughDiskSpaceChecks,
        BlockOnWinPeProvisioningAppLayersWithDrivers,
        BlockOnNoDeviceDriveInformation,
        BlockOnPosReady2009BMPOnGPT,
        BlockOnPosReady2009BMPWithAppLayers,
        WarnDownloadOnlyMismatch,
        BlockOnWin10ConfirmRestoreToOtherOS,
        WarnOnWindows10Downgrade,
        WarnOnWindows10DowngradeInCentralization,
        /// <summary>
        /// Last member, at value 90, giving 91 members in all; the trailing comma is legal C#.
        /// </summary>
        WarnOnWindows10DowngradeInEnforceBi,
    }
}
