/*
 * Declares the validation entry points for layer assignment, base layer enforcement, migration,
 * provisioning, rebase, restore, force upload and app layer capture. Methods that take a list of
 * Cvd or device ids return a list of AssignmentCompatibilityValidationResult, and methods that
 * take a single target return one result. Rebase, user data restore and force upload return
 * AssignmentAndDriveCompatibilityValidationResult instead. No call order between the methods is
 * declared.
 */
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Management.Server.Server.Validations;
using Ralsalia.Management.Common;


namespace Ralsalia.Server.Common.Management.Server.Server.Validations
{
    public interface IValidationMechanics
    {
        IList<AssignmentCompatibilityValidationResult> ValidateSetDriverLibrary(IList<PvdId> cvdIds);
        /// <summary>
        /// The added and removed layer lists are separate parameters, so a single call can check
        /// layers being attached and detached together; downloadOnly is passed through as a plain
        /// flag.
        /// </summary>
        IList<AssignmentCompatibilityValidationResult> ValidateLayersAssignment(IList<PvdId> cvdIds, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedLayerIdentifiers, IList<ImageIdentifier> removedLayerIdentifiers, bool downloadOnly);
        IList<AssignmentCompatibilityValidationResult> ValidateBaseLayerEnforcement(IList<PvdId> cvdIds);
        IList<AssignmentCompatibilityValidationResult> ValidateMigration(IList<CvdIdDomainInfoPair> migrationPairs, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedLayerIdentifiers, bool verifyApplyMigration);
        IList<AssignmentCompatibilityValidationResult> ValidateLayersAssignmentToDevice(IList<ContainerId> deviceIds, ImageIdentifier biIdentifier, IList<ImageIdentifier> layerIdentifiers);
        /// <summary>
        /// Takes a single ContainerId despite the plural parameter name, and returns one result
        /// rather than a list.
        /// </summary>
        AssignmentCompatibilityValidationResult ValidateLayersAssignmentToEntitlement(ContainerId sourceVmDeviceIds,
                                                                                      ImageIdentifier biIdentifier,
                                                                                      IList<ImageIdentifier> layerIdentifiers);
        AssignmentCompatibilityValidationResult ValidateDomainInfoForEntitlement(DomainInfo domainInfo);
        /// <summary>
        /// Takes the same inputs as ValidateRebaseAssignment below, but returns the drive-aware
        /// result type.
        /// </summary>
        AssignmentAndDriveCompatibilityValidationResult ValidateRebase(PvdId cvdId, ContainerId deviceId, ImageIdentifier baseImage,
                                                                                IList<ImageIdentifier> addedAppLayers, IList<ImageIdentifier> removedAppLayers,
                                                                                DomainInfo domainInfo);
        AssignmentAndDriveCompatibilityValidationResult ValidateUserDataRestore(PvdId cvdId, ContainerId deviceId, DomainInfo domainInfo);
        AssignmentAndDriveCompatibilityValidationResult ValidateForceUpload(PvdId cvdId, ContainerId container);
        AssignmentCompatibilityValidationResult ValidateRebaseAssignment(PvdId cvdId, ContainerId container, ImageIdentifier baseImage, IList<ImageIdentifier> addedAppLayers,
                                                                                IList<ImageIdentifier> removedAppLayers, DomainInfo domainInfo);
        AssignmentCompatibilityValidationResult ValidateRestore(PvdId cvdId, ContainerId container);
        AssignmentCompatibilityValidationResult ValidateStartAppLayerCapture(ContainerId deviceId);
        IList<AssignmentCompatibilityValidationResult> ValidateDeviceProvisioning(IList<ContainerId> deviceIds, ImageIdentifier biIdentifier, DomainInfo domainInfo);
        /// <summary>
        /// This overload applies one DomainInfo to every device in the list.
        /// </summary>
        IList<AssignmentCompatibilityValidationResult> ValidateDeviceProvisioningWithLayers(IList<ContainerId> deviceIds, ImageIdentifier biIdentifier,
                                                                                                     IList<ImageIdentifier> appLayerIdentifiers, DomainInfo domainInfo);
        /// <summary>
        /// This overload pairs each device with its own DomainInfo, so there is no shared
        /// DomainInfo parameter.
        /// </summary>
        IList<AssignmentCompatibilityValidationResult> ValidateDeviceProvisioningWithLayers(IList<ContainerIdDomainInfoPair> devPairs, ImageIdentifier biIdentifier,
                                                                                                     IList<ImageIdentifier> appLayerIdentifiers);
    }
}
