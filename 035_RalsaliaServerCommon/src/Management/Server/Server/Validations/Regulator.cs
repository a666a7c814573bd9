/*
 * Maps each server operation to the list of ValidatorType values that apply to it, with one
 * IRegulator method per operation. Each method builds a new list on every call, so a caller can
 * change the result without affecting later calls. Two methods start from another method's list
 * and append to it with Add, and one merges two lists with LINQ Union; the rest return literal
 * lists. BlockOnFailedToReadDataFromDatabase comes first in every list except the domain-info one.
 */
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Server.Common.Management.Server.Server.Validations.Validators;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations
{
    /// <summary>
    /// Holds no state. Each result depends only on its literal entries and, for the derived lists,
    /// on the method it starts from.
    /// </summary>
    public class Regulator : IRegulator
    {
        /// <summary>
        /// Shortest list after the domain-info one: just the data-read check and the
        /// NonContainerAction form of the no-profiles warning.
        /// </summary>
        public IList<ValidatorType> GetSetDriverLibraryValidations()
        {
            return new List<ValidatorType>
            {
                ValidatorType.BlockOnFailedToReadDataFromDatabase,
                ValidatorType.WarnOnNoProfilesExistNonContainerAction
            };
        }

        /// <summary>
        /// Has 24 entries with no duplicates and is the base of GetBaseLayerEnforcementValidations,
        /// so an entry added here also shows up in enforcement. Where the entitlement list uses the
        /// Device-app-layer and CentralizeEndpoint variants, this list uses the Cvd-app-layer and
        /// AssignLayers ones.
        /// </summary>
        public IList<ValidatorType> GetLayersAssignmentValidations()
        {
            return new List<ValidatorType>
            {
                ValidatorType.BlockOnFailedToReadDataFromDatabase,
                ValidatorType.BlockOnCvdAppLayerActionWithoutRequiredBaseLayer,
                ValidatorType.AlwaysWarnOnCvdMachineInventoryMissing,
                ValidatorType.AlwaysWarnOnCvdMachineInventoryFailedFetch,
                ValidatorType.AlwaysWarnOnLayersMachineInventoryFailedFetch,
                ValidatorType.BlockOnDeviceLayersOsMismatch,
                ValidatorType.BlockOnLayerUnsupportedOsActions,
                ValidatorType.BlockOnDeviceLayersDriveMismatch,
                ValidatorType.WarnOnDeviceBaseLayerLaptopMismatch,
                ValidatorType.WarnOnNoProfilesExistNonContainerAction,
                ValidatorType.WarnDownloadOnlyMismatch,
                ValidatorType.WarnOnDeviceLayersSecurityProductsCheck,
                ValidatorType.WarnOnWindows81Update1Downgrade,
                ValidatorType.WarnOnOfficeConflict,
                ValidatorType.BlockOnOfficeBitnessConflict,
                ValidatorType.BlockOnUnsupportedOfficeDelivery,
                ValidatorType.BlockOnKasperskyDeploymentInAssignLayersOperation,
                ValidatorType.WarnOnDotNetDowngradeInAssignLayersOperation,
                ValidatorType.BlockOnViewAgentDowngradeInAssignLayersOperation,
                ValidatorType.BlockOnViewAgentInstallStatusChangeInAssignLayersOperation,
                ValidatorType.BlockOnMultipleViewAgentsInAssignLayersOperation,
                ValidatorType.BlockOnViewAgentUserFlowChange,
                ValidatorType.BlockOnViewAgentDeviceVersionUnsupported,
                ValidatorType.WarnOnWindows10Downgrade,
            };
        }

        public IList<ValidatorType> GetBaseLayerEnforcementValidations()
        {
            // Union appends only values not already present and keeps first-seen order. Neither
            // extra value is in the 24-entry assignment list, so the result has 26 entries. A
            // value later added to both lists would still appear once here, unlike in the
            // Add-based methods below.
            return GetLayersAssignmentValidations()
                .Union(new List<ValidatorType>
                {
                    ValidatorType.BlockOnEnforceActionWithoutAssignedLayers,
                    ValidatorType.WarnOnWindows10DowngradeInEnforceBi
                }).ToList();
        }

        public IList<ValidatorType> GetLayersAssignmentToDeviceValidations()
        {
            // Relies on the entitlement method returning a new, growable List. Add would throw on
            // an array or a read-only list, and a shared instance would leak these six entries
            // into entitlement results. Add does not check for duplicates; none of the six appear
            // among the 15 entitlement entries, so the result has 21.
            var result = GetLayersAssignmentToEntitlementValidations();
            result.Add(ValidatorType.WarnOnNoProfilesExist);
            result.Add(ValidatorType.WarnOnDeviceBaseLayerLaptopMismatch);
            result.Add(ValidatorType.WarnOnWindows81Update1DowngradeInCentralization);
            result.Add(ValidatorType.WarnOnWindows10DowngradeInCentralization);
            result.Add(ValidatorType.BlockOnOfficeBitnessConflictDayZero);
            result.Add(ValidatorType.BlockOnUnsupportedOfficeDelivery);

            return result;
        }

        /// <summary>
        /// Also the starting list for GetLayersAssignmentToDeviceValidations, so an edit here
        /// changes both. Unlike the assignment list, it uses the Device-app-layer base-layer check
        /// and the CentralizeEndpoint Kaspersky and .NET variants. It also lacks, among others, the
        /// two Cvd machine-inventory warnings.
        /// </summary>
        public IList<ValidatorType> GetLayersAssignmentToEntitlementValidations()
        {
            return new List<ValidatorType>
            {
                ValidatorType.BlockOnFailedToReadDataFromDatabase,
                ValidatorType.BlockOnDeviceLayersOsMismatch,
                ValidatorType.BlockOnLayerUnsupportedOsActions,
                ValidatorType.BlockOnDeviceAppLayerActionWithoutRequiredBaseLayer,
                ValidatorType.BlockOnDeviceLayersDriveMismatch,
                ValidatorType.WarnOnDeviceLayersSecurityProductsCheck,
                ValidatorType.AlwaysWarnOnLayersMachineInventoryFailedFetch,
                ValidatorType.WarnOnOfficeConflict,
                ValidatorType.BlockOnKasperskyDeploymentInCentralizeEndpointOperation,
                ValidatorType.WarnOnDotNetDowngradeInCentralizeEndpointOperation,
                ValidatorType.BlockOnViewAgentDowngradeInAssignLayersOperation,
                ValidatorType.BlockOnViewAgentInstallStatusChangeInAssignLayersOperation,
                ValidatorType.BlockOnMultipleViewAgentsInAssignLayersOperation,
                ValidatorType.BlockOnViewAgentUserFlowChange,
                ValidatorType.BlockOnViewAgentDeviceVersionUnsupported,
            };
        }

        /// <summary>
        /// The only list without BlockOnFailedToReadDataFromDatabase; it holds a single domain-info
        /// check.
        /// </summary>
        public IList<ValidatorType> GetDomainInfoForEntitlementValidations()
        {
            return new List<ValidatorType>
            {
                ValidatorType.BlockOnDomainInfoProblems
            };
        }

        /// <summary>
        /// Uses the Migration-suffixed Office conflict, Office bitness, Kaspersky and .NET entries
        /// and the NonContainerAction no-profiles warning. Rebase uses the plain or AssignLayers
        /// forms of these.
        /// </summary>
        public IList<ValidatorType> GetOsMigrationValidations()
        {
            return new List<ValidatorType>
            {
                ValidatorType.BlockOnFailedToReadDataFromDatabase,
                ValidatorType.AlwaysWarnOnLayersMachineInventoryFailedFetch,
                ValidatorType.BlockOnDomainCredentialProblems,
                ValidatorType.BlockOnUsmtInMigrationDoesntExist,
                ValidatorType.WarnOnNoProfilesExistNonContainerAction,
                ValidatorType.BlockMigrationOnUnsupportedDeviceOsAction,
                ValidatorType.BlockOnBaseAppLayersOsMismatch,
                ValidatorType.BlockOnOsMigrationBeforeDayZero,
                ValidatorType.BlockOn64NotSupported,
                ValidatorType.WarnOnDeviceBaseLayerLaptopMismatch,
                ValidatorType.WarnOnBiBcdCantBeVerified,
                ValidatorType.BlockOnBiBcdNotReady,
                ValidatorType.BlockOnDeviceLayersDriveMismatch,
                ValidatorType.WarnOnBaseAppLayersSecurityProductsCheck,
                ValidatorType.WarnOnOfficeConflictMigration,
                ValidatorType.BlockOnOfficeBitnessConflictMigration,
                ValidatorType.BlockOnUnsupportedOfficeDelivery,
                ValidatorType.BlockOnKasperskyDeploymentInMigrationOperation,
                ValidatorType.WarnOnDotNetDowngradeInMigrationOperation,
                ValidatorType.BlockOnViewAgentInMigrationOperation,
                ValidatorType.WarnOnNotEnoughDiskSpace,
                ValidatorType.WarnOnMissingDeviceDriver,
                ValidatorType.WarnOnMissingBaseLayerDriverBundle
            };
        }

        /// <summary>
        /// Shares only BlockOnFailedToReadDataFromDatabase with the other lists. None of its other
        /// six entries appears anywhere else in this class.
        /// </summary>
        public IList<ValidatorType> GetStartAppLayerCaptureValidations()
        {
            return new List<ValidatorType>
            {
                ValidatorType.BlockOnFailedToReadDataFromDatabase,
                ValidatorType.BlockOnPendingRenames,
                ValidatorType.BlockOnPendingBoot,
                ValidatorType.BlockOnImageManagementUnsupportedOsActions,
                ValidatorType.WarnOnAbandonedProfiles,
                ValidatorType.WarnOnDevicePath,
                ValidatorType.WarnOnErroneousHardware
            };
        }

        /// <summary>
        /// The longest list, with 31 entries, and the only one that includes
        /// BlockOnLackOfBitsOnGpt. It shares the CVD drive-mismatch and EFS certificate entries
        /// with the user-data restore and force-upload lists, and it uses the AssignLayers
        /// Kaspersky and .NET variants.
        /// </summary>
        public IList<ValidatorType> GetRebaseValidations()
        {
            return new List<ValidatorType>
            {
                ValidatorType.BlockOnFailedToReadDataFromDatabase,
                ValidatorType.AlwaysWarnOnCvdMachineInventoryMissing,
                ValidatorType.AlwaysWarnOnCvdMachineInventoryFailedFetch,
                ValidatorType.AlwaysWarnOnLayersMachineInventoryFailedFetch,
                ValidatorType.BlockOnBaseAppLayersOsMismatch,
                ValidatorType.BlockOnCvdBaseLayerOsMismatch,
                ValidatorType.BlockOnOsMismatchOnRestore,
                ValidatorType.BlockOnLackOfBitsOnGpt,
                ValidatorType.BlockOn64NotSupported,
                ValidatorType.WarnOnDeviceBaseLayerLaptopMismatch,
                ValidatorType.WarnOnLaptopDesktopRestoreMismatch,
                ValidatorType.WarnOnCvdLayersSecurityProductsCheck,
                ValidatorType.WarnOnDotNetDowngradeInAssignLayersOperation,
                ValidatorType.BlockOnKasperskyDeploymentInAssignLayersOperation,
                ValidatorType.BlockOnSuppliedDomainCredentialProblems,
                ValidatorType.WarnOnNoEfsCertificates,
                ValidatorType.WarnOnInvalidEfsCertificates,
                ValidatorType.BlockOnDeviceCvdDriveMismatch,
                ValidatorType.BlockOnDeviceLayersDriveMismatch,
                ValidatorType.WarnOnNoProfilesExist,
                ValidatorType.WarnOnOfficeConflict,
                ValidatorType.BlockOnOfficeBitnessConflict, 
                ValidatorType.BlockOnUnsupportedOfficeDelivery,
                ValidatorType.WarnOnLargeEfsSize,
                ValidatorType.WarnOnMissingDynamicMinimalSet,
                ValidatorType.WarnOnMissingDeviceDriverForRestore,
                ValidatorType.WarnOnMissingBaseLayerDriverBundle,
                ValidatorType.BlockOnWin8DowngradeWithSecureBoot,
                ValidatorType.WarnOnWindows8WindowsIdChangeInRebase,
                ValidatorType.WarnOnWindows81Update1Downgrade,
                ValidatorType.WarnOnWindows10Downgrade,
            };
        }

        /// <summary>
        /// Has 20 entries and is extended by GetBaseImageWithLayersProvisioningValidations. Its
        /// secure-boot downgrade entry is the InProvisioning variant, not the
        /// BlockOnWin8DowngradeWithSecureBoot used by rebase and restore.
        /// </summary>
        public IList<ValidatorType> GetBaseImageProvisioningValidations()
        {
            return new List<ValidatorType>
            {
                ValidatorType.BlockOnFailedToReadDataFromDatabase,
                ValidatorType.BlockOnSuppliedDomainCredentialProblems,
                ValidatorType.BlockOn64NotSupported,
                ValidatorType.WarnOnNoProfilesExist,
                ValidatorType.WarnOnNotEnoughDiskSpace,
                ValidatorType.WarnOnMissingDeviceDriver,
                ValidatorType.WarnOnMissingBaseLayerDriverBundle,
                ValidatorType.WarnOnDeviceBaseLayerLaptopMismatch,
                ValidatorType.WarnOnBiBcdCantBeVerified,
                ValidatorType.WarnOnDeviceDrivesWillNotBeProvisioned,
                ValidatorType.BlockOnDeviceLayersDriveMismatch,
                ValidatorType.BlockOnBiContainsNonSystemDrives,
                ValidatorType.BlockOnBiBcdNotReady,
                ValidatorType.BlockOnWin8DowngradeWithSecureBootInProvisioning,
                ValidatorType.BlockProvisioningUnsupportedLayerOs,
                ValidatorType.BlockOnTargetDoesNotSupportProvisioning,
                ValidatorType.WinPeEnoughDiskSpaceChecks,
                ValidatorType.BlockOnNoDeviceDriveInformation,
                ValidatorType.BlockOnPosReady2009BMPOnGPT,
                ValidatorType.BlockOnPosReady2009BMPWithAppLayers,
            };
        }

        public IList<ValidatorType> GetBaseImageWithLayersProvisioningValidations()
        {
            // Takes a new 20-entry list from the base-image method and appends five entries
            // without checking for duplicates, giving 25. Like the device-assignment method, this
            // depends on that method returning a growable List that no other caller holds.
            var validations = GetBaseImageProvisioningValidations();
            validations.Add(ValidatorType.BlockOnDeviceAppLayerActionWithoutRequiredBaseLayer);
            validations.Add(ValidatorType.BlockOnBaseAppLayersOsMismatch);
            validations.Add(ValidatorType.BlockOnUnsupportedOfficeDelivery);
            validations.Add(ValidatorType.BlockOnOfficeBitnessConflictMigration);
            validations.Add(ValidatorType.BlockOnWinPeProvisioningAppLayersWithDrivers);

            return validations;
        }

        /// <summary>
        /// Shares BlockOn64NotSupported, WarnOnMissingDeviceDriverForRestore and
        /// BlockOnWin8DowngradeWithSecureBoot with rebase. BlockOnImageManagementOnlyPolicy and
        /// BlockOnWin10ConfirmRestoreToOtherOS appear only here.
        /// </summary>
        public IList<ValidatorType> GetRestoreValidations()
        {
            return new List<ValidatorType>
            {
                ValidatorType.BlockOnFailedToReadDataFromDatabase,
                ValidatorType.BlockOn64NotSupported,
                ValidatorType.WarnOnMissingDeviceDriverForRestore,
                ValidatorType.BlockOnImageManagementOnlyPolicy,
                ValidatorType.BlockOnWin8DowngradeWithSecureBoot,
                ValidatorType.BlockOnWin10ConfirmRestoreToOtherOS
            };
        }

        /// <summary>
        /// Uses the UOnly form of the CVD/device OS check and a restore-specific USMT check. Its
        /// EFS, dynamic-minimal-set and laptop/desktop entries match the ones in rebase.
        /// </summary>
        public IList<ValidatorType> GetRestoreUserDataValidations()
        {
            return new List<ValidatorType>
            {
                ValidatorType.BlockOnFailedToReadDataFromDatabase,
                ValidatorType.BlockOnDeviceCvdDriveMismatch,
                ValidatorType.BlockOnCvdDeviceOsMismatchUOnly,
                ValidatorType.BlockOnCvdx64Tox86ContainerOnRestore,
                ValidatorType.WarnOnLaptopDesktopRestoreMismatch,
                ValidatorType.WarnOnLargeEfsSize,
                ValidatorType.WarnOnMissingDynamicMinimalSet,
                ValidatorType.BlockOnSuppliedDomainCredentialProblems,
                ValidatorType.BlockOnUsmtInRestoreDoesntExist,
                ValidatorType.WarnOnNoProfilesExist,
                ValidatorType.WarnOnNoEfsCertificates,
                ValidatorType.WarnOnInvalidEfsCertificates
            };
        }

        /// <summary>
        /// The only list with WarnOnCvdHaveAnActiveDevice. Its OS check is the ForceUpload Warn
        /// form, not the UOnly Block form used for user-data restore.
        /// </summary>
        public IList<ValidatorType> GetForceUploadValidations()
        {
            return new List<ValidatorType>
            {
                ValidatorType.BlockOnFailedToReadDataFromDatabase,
                ValidatorType.BlockOnDeviceCvdDriveMismatch,
                ValidatorType.WarnOnCvdDeviceOsMismatchForceUpload,
                ValidatorType.WarnOnLaptopDesktopRestoreMismatch,
                ValidatorType.WarnOnCvdHaveAnActiveDevice,
                ValidatorType.WarnOnNoEfsCertificates,
                ValidatorType.WarnOnInvalidEfsCertificates
            };
        }
    }
}
