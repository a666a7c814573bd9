/*
 * Exposes collection, CVD, migration, USMT import, base-image license key, branch reflector and
 * app-layer operations on the admin API, each as a thin wrapper that checks a role and hands the
 * real work to InternalAdminApi. Every method carries a declarative PrincipalPermission demand, so
 * the caller's principal must hold the named role before the body runs. The body wraps the
 * internal call in a lambda and passes it to Executor.RunLicensed or Executor.RunNonLicensed,
 * followed by the method's arguments as a separate list. The wrappers add no logic of their own,
 * so behaviour changes belong in InternalAdminApi, while access changes mean editing the role
 * string or the choice of Run method.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using NHibernate;
using System.Security.Permissions;

namespace Ralsalia.Server.Common.Management.Server.Server
{
    using Common = global::Ralsalia.Common;
    using Management = global::Ralsalia.Management;

    public partial class LicensedAdminApi : IAdminApi
    {
        /// <summary>
        /// The demand is checked against the current principal on every call; if it lacks the role,
        /// a SecurityException is thrown and InternalAdminApi is never reached. The three
        /// collection validations here share the AdministerCollectionCvds role.
        /// </summary>
        [PrincipalPermissionAttribute(SecurityAction.Demand, Role = "AdministerCollectionCvds")]
        public Management.Common.CollectionsAssignmentValidationResut ValidateCollectionMigration(IList<CollectionId> collectionIds, DomainInfo domainInfo, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers)
        {
            // Goes through RunLicensed, unlike most later validation methods, which use
            // RunNonLicensed. All four inputs are also passed to the executor next to the lambda,
            // in parameter order.
            return Executor.RunLicensed(() => InternalAdminApi.ValidateCollectionMigration(collectionIds, domainInfo, biIdentifier, appLayerIdentifiers), collectionIds, domainInfo, biIdentifier, appLayerIdentifiers);
        }

        [PrincipalPermissionAttribute(SecurityAction.Demand, Role = "AdministerCollectionCvds")]
        public Management.Common.CollectionsAssignmentValidationResut ValidateEnforceAllCollectionLayers(IList<CollectionId> collectionIds)
        {
            // Only the collection list is forwarded, so the executor sees a single argument for
            // this call.
            return Executor.RunLicensed(() => InternalAdminApi.ValidateEnforceAllCollectionLayers(collectionIds), collectionIds);
        }

        [PrincipalPermissionAttribute(SecurityAction.Demand, Role = "AdministerCollectionCvds")]
        public Management.Common.CollectionsAssignmentValidationResut ValidateCollectionBiAssignment(IList<CollectionId> collectionIds, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedLayerIdentifiers, IList<ImageIdentifier> removedLayerIdentifiers, bool downloadOnly)
        {
            // The added and removed layer lists are forwarded as separate arguments along with
            // downloadOnly, so InternalAdminApi decides how they combine with the base image.
            return Executor.RunLicensed(() => InternalAdminApi.ValidateCollectionBiAssignment(collectionIds, biIdentifier, addedLayerIdentifiers, removedLayerIdentifiers, downloadOnly), collectionIds, biIdentifier, addedLayerIdentifiers, removedLayerIdentifiers, downloadOnly);
        }

        /// <summary>
        /// Needs AdministerReferenceCvds, a different role from the per-CVD administration methods,
        /// while the validation counterpart below only needs SupportCvds.
        /// </summary>
        [PrincipalPermissionAttribute(SecurityAction.Demand, Role = "AdministerReferenceCvds")]
        public void SetDriverLibraryForReference(IList<PvdId> pvdIds)
        {
            Executor.RunLicensed(() => InternalAdminApi.SetDriverLibraryForReference(pvdIds), pvdIds);
        }

        /// <summary>
        /// A principal holding only SupportCvds can validate a driver library change but not apply
        /// it, because applying it demands AdministerReferenceCvds.
        /// </summary>
        [PrincipalPermissionAttribute(SecurityAction.Demand, Role = "SupportCvds")]
        public IList<Management.Common.AssignmentCompatibilityValidationResult> ValidateSetDriverLibrary(IList<PvdId> pvdIds)
        {
            // Returns the list from InternalAdminApi as is, with no filtering or reordering in
            // this wrapper.
            return Executor.RunLicensed(() => InternalAdminApi.ValidateSetDriverLibrary(pvdIds), pvdIds);
        }

        /// <summary>
        /// Uses its own role, WebAccessForCvds, so web access can be granted without general CVD
        /// administration rights.
        /// </summary>
        [PrincipalPermissionAttribute(SecurityAction.Demand, Role = "WebAccessForCvds")]
        public void AllowWebAccess(IList<PvdId> pvdIds, bool isAllowed)
        {
            // True and false for isAllowed go through the same call, so one role controls both
            // granting and revoking web access.
            Executor.RunLicensed(() => InternalAdminApi.AllowWebAccess(pvdIds, isAllowed), pvdIds, isAllowed);
        }

        /// <summary>
        /// The Apply methods all demand AdministerCvds; the task variants take a TaskId while the
        /// assignment variants take a list of long ids.
        /// </summary>
        [PrincipalPermissionAttribute(SecurityAction.Demand, Role = "AdministerCvds")]
        public Common.SerializedObjects.TaskInfo ApplyMigrationTask(Common.SerializedObjects.TaskId taskId, bool onlyCompleted)
        {
            // onlyCompleted is forwarded unchanged; InternalAdminApi decides what it selects.
            return Executor.RunLicensed(() => InternalAdminApi.ApplyMigrationTask(taskId, onlyCompleted), taskId, onlyCompleted);
        }

        [PrincipalPermissionAttribute(SecurityAction.Demand, Role = "AdministerCvds")]
        public Common.SerializedObjects.TaskInfo ApplyProvisionTask(Common.SerializedObjects.TaskId taskId, bool onlyCompleted)
        {
            return Executor.RunLicensed(() => InternalAdminApi.ApplyProvisionTask(taskId, onlyCompleted), taskId, onlyCompleted);
        }
        
        [PrincipalPermissionAttribute(SecurityAction.Demand, Role = "AdministerCvds")]
        public Common.SerializedObjects.TaskInfo ApplyMigrationAssignment(IList<long> ids, bool onlyCompleted)
        {
            // Takes raw long ids rather than a TaskId, yet still returns a single TaskInfo for the
            // whole list.
            return Executor.RunLicensed(() => InternalAdminApi.ApplyMigrationAssignment(ids, onlyCompleted), ids, onlyCompleted);
        }

        [PrincipalPermissionAttribute(SecurityAction.Demand, Role = "AdministerCvds")]
        public Common.SerializedObjects.TaskInfo ApplyProvisioningAssignment(IList<long> ids, bool onlyCompleted)
        {
            return Executor.RunLicensed(() => InternalAdminApi.ApplyProvisioningAssignment(ids, onlyCompleted), ids, onlyCompleted);
        }

        [PrincipalPermissionAttribute(SecurityAction.Demand, Role = "AdministerCvds")]
        public Common.SerializedObjects.TaskInfo ApplyLayerDownloadTask(Common.SerializedObjects.TaskId taskId, bool onlyCompleted)
        {
            return Executor.RunLicensed(() => InternalAdminApi.ApplyLayerDownloadTask(taskId, onlyCompleted), taskId, onlyCompleted);
        }

        [PrincipalPermissionAttribute(SecurityAction.Demand, Role = "AdministerCvds")]
        public IList<Common.SerializedObjects.TaskInfo> ApplyLayerDownloadAssignment(IList<long> ids, bool onlyCompleted)
        {
            // Unlike the migration and provisioning assignment variants, this returns a list of
            // TaskInfo rather than one.
            return Executor.RunLicensed(() => InternalAdminApi.ApplyLayerDownloadAssignment(ids, onlyCompleted), ids, onlyCompleted);
        }

        /// <summary>
        /// Reading bindings needs only ListCvds, while UpdateCvdUser below needs AdministerCvds.
        /// </summary>
        [PrincipalPermissionAttribute(SecurityAction.Demand, Role = "ListCvds")]
        public IList<Common.SerializedObjects.CvdUserBinding> ListCvdUsers(Common.SerializedObjects.PvdId cvdId)
        {
            return Executor.RunLicensed(() => InternalAdminApi.ListCvdUsers(cvdId), cvdId);
        }

        [PrincipalPermissionAttribute(SecurityAction.Demand, Role = "AdministerCvds")]
        public void UpdateCvdUser(Common.SerializedObjects.PvdId cvdId, Common.SerializedObjects.CvdUserBinding updatedBinding)
        {
            // Both the CVD id and the whole updated binding go to the executor; the binding is not
            // checked in this wrapper.
            Executor.RunLicensed(() => InternalAdminApi.UpdateCvdUser(cvdId, updatedBinding), cvdId, updatedBinding);
        }

        [PrincipalPermissionAttribute(SecurityAction.Demand, Role = "AdministerCvds")]
        public Common.SerializedObjects.TaskInfo BiLessRebase(Common.SerializedObjects.ContainerId containerId, Common.SerializedObjects.PvdId pvdId, Common.SerializedObjects.DomainInfo domainInfo, bool allowDecrypted)
        {
            // allowDecrypted is passed straight through. The rebase demands AdministerCvds, while
            // ValidateBiLessRebase further down only needs ListCvds.
            return Executor.RunLicensed(() => InternalAdminApi.BiLessRebase(containerId, pvdId, domainInfo, allowDecrypted), containerId, pvdId, domainInfo, allowDecrypted);
        }

        [PrincipalPermissionAttribute(SecurityAction.Demand, Role = "ListCvds")]
        public Management.Common.AssignmentCompatibilityValidationResult ValidateCaptureLayer(Common.SerializedObjects.ContainerId containerId, Common.SerializedObjects.LayerType layerType)
        {
            // Runs through RunNonLicensed, as do most of the read and validation calls from here
            // on.
            return Executor.RunNonLicensed(() => InternalAdminApi.ValidateCaptureLayer(containerId, layerType), containerId);
        }

        /// <summary>
        /// The USMT import methods demand AdministerLicense, and the two USMT read methods below
        /// demand ListLicense, so import and inspection are granted separately.
        /// </summary>
        [PrincipalPermissionAttribute(SecurityAction.Demand, Role = "AdministerLicense")]
        public int UsmtStartImport()
        {
            // Takes no arguments, so the executor gets only the lambda; the int from
            // InternalAdminApi is handed back to the caller.
            return Executor.RunNonLicensed(() => InternalAdminApi.UsmtStartImport());
        }

        [PrincipalPermissionAttribute(SecurityAction.Demand, Role = "AdministerLicense")]
        public int UsmtOpenFile(int sessionId, string path, byte[] data, bool isLast)
        {
            // Each call carries a chunk of bytes with an isLast flag; the int returned comes
            // straight from InternalAdminApi.
            return Executor.RunNonLicensed(() => InternalAdminApi.UsmtOpenFile(sessionId, path, data, isLast), sessionId, path, data, isLast);
        }

        [PrincipalPermissionAttribute(SecurityAction.Demand, Role = "AdministerLicense")]
        public void UsmtTransferFileData(int sessionId, int fileId, byte[] data, bool isLast)
        {
            // Like UsmtOpenFile, data arrives in chunks flagged by isLast; the wrapper holds no
            // buffer, so every chunk goes straight through with its session and file ids.
            Executor.RunNonLicensed(() => InternalAdminApi.UsmtTransferFileData(sessionId, fileId, data, isLast), sessionId, fileId, data, isLast);
        }

        [PrincipalPermissionAttribute(SecurityAction.Demand, Role = "AdministerLicense")]
        public void UsmtFinishImport(int sessionId)
        {
            // Finish and cancel both take only the session id; this wrapper keeps none of the
            // session state.
            Executor.RunNonLicensed(() => InternalAdminApi.UsmtFinishImport(sessionId), sessionId);
        }

        [PrincipalPermissionAttribute(SecurityAction.Demand, Role = "AdministerLicense")]
        public void UsmtCancelImport(int sessionId)
        {
            Executor.RunNonLicensed(() => InternalAdminApi.UsmtCancelImport(sessionId), sessionId);
        }

        [PrincipalPermissionAttribute(SecurityAction.Demand, Role = "ListLicense")]
        public UsmtInfo GetUsmtInfo(OSVersion osVersion)
        {
            // Both USMT reads are keyed by OSVersion and pass it as the only argument.
            return Executor.RunNonLicensed(() => InternalAdminApi.GetUsmtInfo(osVersion), osVersion);
        }

        [PrincipalPermissionAttribute(SecurityAction.Demand, Role = "ListLicense")]
        public string GetUsmtFolderPath(OSVersion osVersion)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.GetUsmtFolderPath(osVersion), osVersion);
        }

        [PrincipalPermissionAttribute(SecurityAction.Demand, Role = "ListCvds")]
        public AssignmentAndDriveCompatibilityValidationResult ValidateBiLessRebase(ContainerId containerId, PvdId pvdId, DomainInfo domainInfo)
        {
            // Checks the same container, CVD and domain as BiLessRebase but without
            // allowDecrypted, under the weaker ListCvds role, and through RunNonLicensed where
            // BiLessRebase uses RunLicensed.
            return Executor.RunNonLicensed(() => InternalAdminApi.ValidateBiLessRebase(containerId, pvdId, domainInfo), containerId, pvdId, domainInfo);
        }

        /// <summary>
        /// Reading keys needs ListBaseImages, while SetBiLicenseKeys below needs
        /// AdministerBaseImages.
        /// </summary>
        [PrincipalPermissionAttribute(SecurityAction.Demand, Role = "ListBaseImages")]
        public IList<Common.SerializedObjects.LicenseKey> GetBiLicenseKeys(ImageIdentifier biIdentifier)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.GetBiLicenseKeys(biIdentifier), biIdentifier);
        }

        [PrincipalPermissionAttribute(SecurityAction.Demand, Role = "AdministerBaseImages")]
        public void SetBiLicenseKeys(ImageIdentifier biIdentifier, IList<Common.SerializedObjects.LicenseKey> keys)
        {
            // The key list is forwarded whole; any replacement or merge with existing keys happens
            // in InternalAdminApi.
            Executor.RunNonLicensed(() => InternalAdminApi.SetBiLicenseKeys(biIdentifier, keys), biIdentifier, keys);
        }

        [PrincipalPermissionAttribute(SecurityAction.Demand, Role = "AdministerBaseImages")]
        public string[] GetBranchReflectorSubnets(Common.SerializedObjects.ContainerId containerId)
        {
            // Returns a string array rather than an IList, and demands AdministerBaseImages, while
            // GetPotentialBranchReflectors below needs only ListDevices.
            return Executor.RunNonLicensed(() => InternalAdminApi.GetBranchReflectorSubnets(containerId), containerId);
        }
        
        [PrincipalPermissionAttribute(SecurityAction.Demand, Role = "ListDevices")]
        public IList<Common.SerializedObjects.ContainerInfo> GetPotentialBranchReflectors(Common.SerializedObjects.ContainerId deviceId)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.GetPotentialBranchReflectors(deviceId), deviceId);
        }

        /// <summary>
        /// The provisioning validations differ in how domain info is supplied: one DomainInfo
        /// shared by all containers, or per-device pairs in the AndDomainInfo variant.
        /// </summary>
        [PrincipalPermissionAttribute(SecurityAction.Demand, Role = "AdministerCvds")]
        public IList<AssignmentCompatibilityValidationResult> ValidateDeviceProvisioning(IList<Common.SerializedObjects.ContainerId> containerIds, ImageIdentifier imageIdentifier, DomainInfo domainInfo)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.ValidateDeviceProvisioning(containerIds, imageIdentifier, domainInfo), containerIds, imageIdentifier, domainInfo);
        }

        [PrincipalPermissionAttribute(SecurityAction.Demand, Role = "AdministerCvds")]
        public IList<Management.Common.AssignmentCompatibilityValidationResult> ValidateBiWithAppLayersProvisioning(IList<ContainerId> containerIds, ImageIdentifier imageIdentifier, IList<ImageIdentifier> appLayerIdentifiers, DomainInfo domainInfo)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.ValidateBiWithAppLayersProvisioning(containerIds, imageIdentifier, appLayerIdentifiers, domainInfo), containerIds, imageIdentifier, appLayerIdentifiers, domainInfo);
        }

        [PrincipalPermissionAttribute(SecurityAction.Demand, Role = "AdministerCvds")]
        public IList<Management.Common.AssignmentCompatibilityValidationResult> ValidateBiWithAppLayersAndDomainInfoProvisioning(IList<ContainerIdDomainInfoPair> devPairs, ImageIdentifier imageIdentifier, IList<ImageIdentifier> appLayerIdentifiers)
        {
            // Each ContainerIdDomainInfoPair carries its own domain, so there is no shared
            // DomainInfo parameter here.
            return Executor.RunNonLicensed(() => InternalAdminApi.ValidateBiWithAppLayersAndDomainInfoProvisioning(devPairs, imageIdentifier, appLayerIdentifiers), devPairs, imageIdentifier, appLayerIdentifiers);
        }

        [PrincipalPermissionAttribute(SecurityAction.Demand, Role = "AdministerCvds")]
        public IList<Management.Common.AssignmentCompatibilityValidationResult> ValidateLayerGroupProvisioning(IList<Common.SerializedObjects.ContainerId> containerIds, LayerGroupId layerGroupId, ImageIdentifier imageIdentifier, IList<Common.SerializedObjects.ImageIdentifier> appLayerIdentifiers, DomainInfo domainInfo)
        {
            // Adds a LayerGroupId alongside the image and app layer list; all five values go to
            // the executor in parameter order.
            return Executor.RunNonLicensed(() => InternalAdminApi.ValidateLayerGroupProvisioning(containerIds, layerGroupId, imageIdentifier, appLayerIdentifiers, domainInfo), containerIds, layerGroupId, imageIdentifier, appLayerIdentifiers, domainInfo);
        }

        [PrincipalPermissionAttribute(SecurityAction.Demand, Role = "AdministerCvds")]
        public Management.Common.AssignmentAndDriveCompatibilityValidationResult ValidateForceUploadPendingAssignmentDevice(Common.SerializedObjects.ContainerId deviceId, Common.SerializedObjects.PvdId cvdId)
        {
            // Validation runs through RunNonLicensed, while the force upload below, with the same
            // role and arguments, goes through RunLicensed.
            return Executor.RunNonLicensed(() => InternalAdminApi.ValidateForceUploadPendingAssignmentDevice(deviceId, cvdId), deviceId, cvdId);
        }
        
        [PrincipalPermissionAttribute(SecurityAction.Demand, Role = "AdministerCvds")]
        public Common.SerializedObjects.TaskInfo ForceUploadPendingAssignmentDevice(Common.SerializedObjects.ContainerId deviceId, Common.SerializedObjects.PvdId cvdId)
        {
            return Executor.RunLicensed(() => InternalAdminApi.ForceUploadPendingAssignmentDevice(deviceId, cvdId), deviceId, cvdId);
        }

        /// <summary>
        /// The three app layer queries share ListBaseImages and return BaseImageInfo items.
        /// </summary>
        [PrincipalPermissionAttribute(SecurityAction.Demand, Role = "ListBaseImages")]
        public IList<Management.Common.BaseImageInfo> GetAppLayers(Common.SerializedObjects.PvdId cvdId)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.GetAppLayers(cvdId), cvdId);
        }

        [PrincipalPermissionAttribute(SecurityAction.Demand, Role = "ListBaseImages")]
        public IList<Management.Common.BaseImageInfo> GetAllEligibleAppLayers()
        {
            // Has no parameters, so the executor receives only the lambda.
            return Executor.RunNonLicensed(() => InternalAdminApi.GetAllEligibleAppLayers());
        }

        [PrincipalPermissionAttribute(SecurityAction.Demand, Role = "ListBaseImages")]
        public IList<Management.Common.BaseImageInfo> GetAppLayersForCvds(IList<PvdId> cvdIds)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.GetAppLayersForCvds(cvdIds), cvdIds);
        }

        [PrincipalPermissionAttribute(SecurityAction.Demand, Role = "ListCvds")]
        public IList<TimelineInfo> GetTimelineForCvd(PvdId cvdId, DateTime startTime, DateTime endTime)
        {
            // Both ends of the time range are passed through unchanged; this wrapper does not
            // check that startTime precedes endTime.
            return Executor.RunNonLicensed(() => InternalAdminApi.GetTimelineForCvd(cvdId, startTime, endTime), cvdId, startTime, endTime);
        }

        [PrincipalPermissionAttribute(SecurityAction.Demand, Role = "ListCvds")]
        public IList<UserCvdQuickSearchInfo> HandleUserCvdQuickSearch(string userInput, int maxNumOfUsers, int maxNumOfCvdsPerUser)
        {
            // The two limits are forwarded as given; zero or negative values are not rejected in
            // this wrapper.
            return Executor.RunNonLicensed(() => InternalAdminApi.HandleUserCvdQuickSearch(userInput, maxNumOfUsers, maxNumOfCvdsPerUser), userInput, maxNumOfUsers, maxNumOfCvdsPerUser);
        }

        [PrincipalPermissionAttribute(SecurityAction.Demand, Role = "AdministerBaseImages")]
        public AssignmentCompatibilityValidationResult ValidateStartAppLayerCapture(ContainerId deviceId)
        {
            // Validation and StartAppLayerCapture both demand AdministerBaseImages; validation
            // uses RunNonLicensed and the capture uses RunLicensed.
            return Executor.RunNonLicensed(() => InternalAdminApi.ValidateStartAppLayerCapture(deviceId), deviceId);
        }

        [PrincipalPermissionAttribute(SecurityAction.Demand, Role = "AdministerBaseImages")]
        public TaskInfo StartAppLayerCapture(ContainerId containerId, PolicyIdentifier policyId, int volumeId)
        {
            // The returned TaskInfo comes from InternalAdminApi, and policyId and volumeId reach
            // it through the lambda.
            return Executor.RunLicensed(() => InternalAdminApi.StartAppLayerCapture(containerId, policyId, volumeId), containerId);
        }
    }
}
