/*
 * Declares, per management flow, which validator types run. Each IRegulator method returns the
 * list for one flow and carries that flow's display text and enumeration value as attributes,
 * pairing the flow with its method. Two flag enums sit beside it, one for custom validation
 * options and one for which inventories and bundles exist.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Management.Server.Server.Validations.Validators;

namespace Ralsalia.Server.Common.Management.Server.Server.Validations
{
    /// <summary>
    /// Options combine by bit: ApplyMigration | RestoreUserData is 0x03, and None is 0, meaning no
    /// option.
    /// </summary>
    [Flags]
    public enum CustomValidationFlags :uint
    {
        None = 0x00,
        ApplyMigration = 0x01,
        RestoreUserData = 0x02
    }

    /// <summary>
    /// One bit per existing item, like FetchingResult but with its own values.
    /// CvdMachineInventoryExists is 0x01 here, while CvdMachineInventoryFetched is 0x08 there, so a
    /// value of one enum cannot be cast to the other bit for bit.
    /// </summary>
    [Flags]
    public enum ExistenceResult : uint
    {
        None = 0x00,
        CvdMachineInventoryExists = 0x01,
        LayersMachineInventoryExists = 0x02,
        CertificateBundleExists = 0x04,
        LayerDriverBundleExists = 0x08,
        CvdDriverBundleExists = 0x10
    }

    public interface IRegulator
    {
        [FlowDescription("Set Driver Library")]
        [FlowEnumeration(FlowEnumeration.SetDriverLibrary)]
        IList<ValidatorType> GetSetDriverLibraryValidations();

        /// <summary>
        /// One method serves both layer assignment and app layer updates, under the single flow
        /// value LayersAssignment.
        /// </summary>
        [FlowDescription("Assign Layer, Update App Layers")]
        [FlowEnumeration(FlowEnumeration.LayersAssignment)]
        IList<ValidatorType> GetLayersAssignmentValidations();

        [FlowDescription("Enforce Base Layer")]
        [FlowEnumeration(FlowEnumeration.BaseLayerEnforcement)]
        IList<ValidatorType> GetBaseLayerEnforcementValidations();

        [FlowDescription("Centralize Endpoint with Layers")]
        [FlowEnumeration(FlowEnumeration.LayersAssignmentToDevice)]
        IList<ValidatorType> GetLayersAssignmentToDeviceValidations();

        [FlowDescription("Entitlement with Layers")]
        [FlowEnumeration(FlowEnumeration.LayersAssignmentToEntitlement)]
        IList<ValidatorType> GetLayersAssignmentToEntitlementValidations();

        [FlowDescription("Entitlement DomainInfo")]
        [FlowEnumeration(FlowEnumeration.DomainInfoForEntitlement)]
        IList<ValidatorType> GetDomainInfoForEntitlementValidations();

        [FlowDescription("Migration to another OS with Layers")]
        [FlowEnumeration(FlowEnumeration.OsMigration)]
        IList<ValidatorType> GetOsMigrationValidations();

        [FlowDescription("Start App Layer capture")]
        [FlowEnumeration(FlowEnumeration.StartAppLayerCapture)]
        IList<ValidatorType> GetStartAppLayerCaptureValidations();

        [FlowDescription("Rebase")]
        [FlowEnumeration(FlowEnumeration.Rebase)]
        IList<ValidatorType> GetRebaseValidations();

        /// <summary>
        /// This flow and the next share the description "Provisioning" and differ only in their
        /// enumeration value, so the description alone does not tell them apart.
        /// </summary>
        [FlowDescription("Provisioning")]
        [FlowEnumeration(FlowEnumeration.Provisioning)]
        IList<ValidatorType> GetBaseImageProvisioningValidations();

        [FlowDescription("Provisioning")]
        [FlowEnumeration(FlowEnumeration.ProvisioningWithAppLayers)]
        IList<ValidatorType> GetBaseImageWithLayersProvisioningValidations();

        [FlowDescription("Restore")]
        [FlowEnumeration(FlowEnumeration.Restore)]
        IList<ValidatorType> GetRestoreValidations();

        /// <summary>
        /// Restore User Data has its own flow value here, apart from Restore, and is matched by the
        /// RestoreUserData bit in CustomValidationFlags.
        /// </summary>
        [FlowDescription("Restore User Data")]
        [FlowEnumeration(FlowEnumeration.RestoreUserData)]
        IList<ValidatorType> GetRestoreUserDataValidations();

        [FlowDescription("Force Uplaod")]
        [FlowEnumeration(FlowEnumeration.ForceUpload)]
        IList<ValidatorType> GetForceUploadValidations();
    }
}
