/*
 * Declares a contract of check methods over the server's stored entities: CVDs, containers,
 * volumes, base images, policies, BI rules, tasks, folders and RVM objects. Being an interface, it
 * fixes only each call's inputs and outputs. Most methods take a ServerEventMajorCode. The
 * list-taking methods return a list of the same element type as their input, usually with a
 * fullListSize int beside it. So the result of one can be handed straight to the next.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Management.Common;
using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Web;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Stores;
using Task = Ralsalia.Common.SerializedObjects.Task;
namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    /// <summary>
    /// Analyzes input from the client.
    /// </summary>
    public interface ISimpleValidations
    {
        #region CVD

        /// <summary>
        /// Takes the id beside the possibly loaded Pvd, so the caller looks the entity up first and
        /// passes both in.
        /// </summary>
        void ValidateCvdNotNull(PvdId cvdId, Pvd cvd, ServerEventMajorCode majorCode);

        /// <summary>
        /// Takes the whole list of loaded Pvds with one id, unlike ValidateCvdNotNull, which takes
        /// a single Pvd.
        /// </summary>
        void ValidateFirstCvdExistsAndNotNull(PvdId cvdId, IList<Pvd> cvds, ServerEventMajorCode majorCode);

        /// <summary>
        /// The bool picks which kind is expected, so one method covers what ValidateCvdIsReference
        /// and ValidateCvdIsNotReference each check for one fixed kind.
        /// </summary>
        void ValidateCvdOfType(Pvd cvd, bool isReference, ServerEventMajorCode majorCode);

        void ValidateCvdIsReference(Pvd cvd, ServerEventMajorCode majorCode);

        void ValidateCvdIsNotReference(Pvd cvd, ServerEventMajorCode majorCode);

        void ValidateCvdAllowsWebAccess(Pvd cvd, ServerEventMajorCode majorCode);

        void ValidateCvdMachineVersionIsNotEqualsToDefault(Pvd cvd, ServerEventMajorCode majorCode);

        /// <summary>
        /// The only CVD check that receives the caller's NHibernate session. Whatever it reads
        /// therefore goes through the session the caller opened and still owns. The WorkTasks array
        /// names the task types to look for.
        /// </summary>
        void CvdDoesNotHaveTasksInProgress(NHibernate.ISession session, Pvd pvd, WorkTasks[] taskTypes, ServerEventMajorCode majorCode);

        /// <summary>
        /// Takes the requested ids and the Pvds loaded for them as two separate lists.
        /// </summary>
        void ValidateCvdsExists(IList<PvdId> pvdIds, IList<Pvd> pvds, ServerEventMajorCode majorCode);

        void ValidateDeviceIsConnected(Container container, ServerEventMajorCode majorCode);

        /// <summary>
        /// Returns IList&lt;Pvd&gt;, the same type it takes, so it can sit anywhere in a chain of
        /// the CVD list checks below. fullListSize is passed separately from pvds, so it need not
        /// equal pvds.Count when earlier checks have already shortened the list.
        /// </summary>
        IList<Pvd> ValidateCvdsOfType(IList<Pvd> pvds, bool isReference, int fullListSize, ServerEventMajorCode majorCode);

        IList<Pvd> ValidateCvdsNotPendingRemoval(IList<Pvd> pvds, int fullListSize, ServerEventMajorCode majorCode);

        IList<Pvd> ValidateCvdsWithoutAutoSuspendedContainers(IList<Pvd> pvds, int fullListSize, ServerEventMajorCode majorCode);

        IList<Pvd> ValidateCvdsWithPendingBaseImage(IList<Pvd> pvds, int fullListSize, ServerEventMajorCode majorCode);

        IList<Pvd> ValidateCvdsWithoutPendingBaseImage(IList<Pvd> pvds, int fullListSize, ServerEventMajorCode majorCode);

        /// <summary>
        /// Alone among the list checks, it takes an extra bool (isMCleanup) between the list and
        /// fullListSize.
        /// </summary>
        IList<Pvd> ValidateMCleanupCvdsWithoutActualBaseImage(IList<Pvd> pvds, bool isMCleanup, int fullListSize, ServerEventMajorCode majorCode);

        IList<Pvd> ValidateCvdsDoNotHaveRestoreInProgress(IList<Pvd> pvds, int fullListSize, ServerEventMajorCode majorCode);

        IList<Pvd> ValidateCvdsDoNotHaveRestoreUserDataInProgress(IList<Pvd> pvds, int fullListSize, ServerEventMajorCode majorCode);

        IList<Pvd> ValidateCvdsMachineVersionIsNotEqualsToDefault(IList<Pvd> pvds, int fullListSize, ServerEventMajorCode majorCode);

        IList<Pvd> ValidateCvdWithoutActualBaseOrAppLayer(IList<Pvd> pvds, int fullListSize, ServerEventMajorCode majorCode);

        /// <summary>
        /// Takes an int volume id beside the list; volumes are identified by int throughout this
        /// interface.
        /// </summary>
        IList<Pvd> ValidateCvdsIsNotInTheSameVolume(IList<Pvd> pvds, int volId, int fullListSize, ServerEventMajorCode majorCode);

        IList<Pvd> ValidateCvdsAreNotArchive(IList<Pvd> pvds, int fullListSize, ServerEventMajorCode majorCode);

        /// <summary>
        /// Unlike its neighbours, it takes no fullListSize and instead takes a bool plus the
        /// WorkTasks types to look for.
        /// </summary>
        IList<Pvd> ValidateCvdsHasNoTasksInProgress(IList<Pvd> pvds, WorkTasks[] taskTypes, bool throwExceptionOnErrorForSingleCvd, ServerEventMajorCode majorCode);

        IList<Pvd> ValidateCvdVolumeIsActive(IList<Pvd> pvds, int fullListSize, ServerEventMajorCode majorCode);

        IList<Pvd> ValidateCvdDoesNotHaveProvisioningInProgress(IList<Pvd> pvds, int fullListSize, ServerEventMajorCode majorCode);
        #endregion
        #region Devices (Containers)

        /// <summary>
        /// Receives the volumes together with a separate list of VolumeWithCvdCount records, so the
        /// CVD counts come from the caller rather than from the Volume objects.
        /// </summary>
        IList<Volume> ValidateVolumesDoesNotContainsCvds(IList<Volume> volumes, IList<VolumeWithCvdCount> volumesWithCvdCount, int fullListSize, ServerEventMajorCode majorCode);

        /// <summary>
        /// The service-files volume is passed in as a single Volume beside the list being checked.
        /// </summary>
        IList<Volume> ValidateVolumesDoesNotContainsServiceFiles(IList<Volume> volumes, Volume serviceFilesVolume, int fullListSize, ServerEventMajorCode majorCode);

        /// <summary>
        /// The container comes first and its id second, the reverse of ValidateCvdNotNull, which
        /// takes the id first.
        /// </summary>
        void DeviceExists(Container container, ContainerId containerId, ServerEventMajorCode majorCode);

        void ValidateDeviceIsPending(Container container, ServerEventMajorCode majorCode);

        void ValidateDeviceIsNotSuspended(Container container, ServerEventMajorCode majorCode);

        void ValidateDeviceIsNotAutoSuspended(Container container, ServerEventMajorCode majorCode);

        /// <summary>
        /// Takes the requested ids and the containers loaded for them as two lists, matching
        /// ValidateCvdsExists.
        /// </summary>
        void ValidateContainerExists(IList<ContainerId> containerIds, IList<Container> containers, ServerEventMajorCode majorCode);

        /// <summary>
        /// Each container list check returns IList&lt;Container&gt;, so these checks can be chained
        /// the same way as the CVD ones.
        /// </summary>
        IList<Container> ValidateDevicesIsNotAutoSuspended(IList<Container> containers, int fullListSize, ServerEventMajorCode majorCode);

        IList<Container> ValidateDevicesIsPending(IList<Container> containers, int fullListSize, ServerEventMajorCode majorCode);

        IList<Container> ValidateDevicesIsRejected(IList<Container> containers, int fullListSize, ServerEventMajorCode majorCode);

        IList<Container> ValidateDevicesIsNotRejected(IList<Container> containers, int fullListSize, ServerEventMajorCode majorCode);

        IList<Container> ValidateReferenceIsSupportedOnThisOs(IList<Container> containers, int fullListSize, ServerEventMajorCode majorCode);

        IList<Container> ValidateCentralizationIsSupportedOnThisOs(IList<Container> containers, int fullListSize, ServerEventMajorCode majorCode);

        /// <summary>
        /// Returns nothing, although it takes a list.
        /// </summary>
        void ReportDevicesHasPartialIdentifier(IList<Container> containers, ServerEventMajorCode majorCode);

        #endregion

        #region BaseImage

        /// <summary>
        /// Receives the requested identifiers beside the loaded BaseImages.
        /// </summary>
        void ValidateBaseImagesExists(IList<ImageIdentifier> imageIdentifiers, IList<BaseImage> baseImages, ServerEventMajorCode majorCode);

        /// <summary>
        /// The extra string array is a separate argument from the identifier and the event code.
        /// </summary>
        void BaseImageVersionDoesntExist(ImageIdentifier imageIdentifier, ServerEventMajorCode majorCode, string[] extraParams);

        void BaseImageExists(ImageIdentifier biIdentifier, BaseImage baseImage, ServerEventMajorCode majorCode);

        #endregion

        #region Policies

        /// <summary>
        /// Returns a Policy, unlike most existence checks here, which return void.
        /// VerifyPolicyExists at the end has the same parameter and return types.
        /// </summary>
        Policy PolicyExists(PolicyIdentifier policyIdentifier, ServerEventMajorCode majorCode);

        void PolicyDoesntExist(string policyName, ServerEventMajorCode majorCode);

        /// <summary>
        /// Takes the proposed name together with a PolicyIdentifier. Compare BiRules and volume
        /// name checks, which also pair a name with an id.
        /// </summary>
        void PolicyNameAvailable(string policyName, PolicyIdentifier policyIdentifier, ServerEventMajorCode majorCode);

        void ValidateUploadPolicy(DesktopPolicy desktopPolicy, ServerEventMajorCode majorCode);

        void ValidatePoliciesExists(IList<PolicyIdentifier> policyIdentifiers, IList<Policy> policies,
            ServerEventMajorCode majorCode);

        /// <summary>
        /// Takes a single Policy and returns a list of Pvds rather than a Policy list.
        /// </summary>
        IList<Pvd> PolicyPreviousVersionCvdsExist(Policy policy, ServerEventMajorCode majorCode);

        /// <summary>
        /// Follows the list-check shape: input list, fullListSize, event code, and a list of the
        /// same type returned.
        /// </summary>
        IList<Policy> ValidatePoliciesAreNotInUse(IList<Policy> policies, int fullListSize, ServerEventMajorCode majorCode);

        void ValidatePolicyIncludesData(Policy policy, ServerEventMajorCode eventMajorCode);

        IList<Pvd> ValidateCvdIsNotForImageManagementOnly(IList<Pvd> cvds, int fullListSize, ServerEventMajorCode eventMajorCode);

        /// <summary>
        /// Takes no fullListSize, unlike the other CVD list checks.
        /// </summary>
        IList<Pvd> ValidatePolicyIncludesDataForReferenceCvds(IList<Pvd> cvds, Policy policy, ServerEventMajorCode eventMajorCode);

        #endregion
        #region Roles

        Role RoleExists(RoleId roleId, ServerEventMajorCode majorCode);
        #endregion

        #region BiRules

        /// <summary>
        /// The id and the loaded details come in as separate arguments; the details object may be
        /// what is being checked.
        /// </summary>
        void ValidateBiRuleDetailsExists(BIRulesId biRulesId, BiRulesDetails biRulesDetails, ServerEventMajorCode majorCode);

        void ValidateBiRulesDoesntExist(string biRulesName, ServerEventMajorCode majorCode);

        void ValidateBiRulesNameAvaialble(string biRulesName, BIRulesId biRulesId, ServerEventMajorCode majorCode);

        void ValidateBiRulesDetailsExists(IList<BIRulesId> biRulesIds, IList<BiRulesDetails> biRulesDetailses, ServerEventMajorCode majorCode);

        /// <summary>
        /// Follows the list-check shape for BiRulesDetails.
        /// </summary>
        IList<BiRulesDetails> ValidateBiRulesDetailsStatusIsNotDefault(IList<BiRulesDetails> biRulesDetails, int fullListSize,
            ServerEventMajorCode majorCode);

        #endregion

        #region Collection

        void CollectionDoesntExist(string name, ServerEventMajorCode majorCode);


        /// <summary>
        /// The id comes before the name here, while PolicyNameAvailable and
        /// ValidateBiRulesNameAvaialble take the name first.
        /// </summary>
        void CollectionNameAvailable(CollectionId collectionId, string name, ServerEventMajorCode majorCode);

        #endregion

        #region Volume

        /// <summary>
        /// Takes only the event code.
        /// </summary>
        void ValidateMoreThanOneVolume(ServerEventMajorCode majorCode);

        void VolumeNameIsFree(string name, ServerEventMajorCode majorCode);

        /// <summary>
        /// The int volId goes with the proposed name, unlike VolumeNameIsFree, which takes the name
        /// alone.
        /// </summary>
        void VolumeNameAvailable(string name, int volId, ServerEventMajorCode majorCode);

        /// <summary>
        /// The volume path checks from here on all take the path as a plain string.
        /// </summary>
        void VolumePathExistsAndNotEmpty(string path, ServerEventMajorCode majorCode);

        void VolumePathNotEmpty(string path, ServerEventMajorCode majorCode);

        void VolumePathHasNoNonAsciiChars(string path, ServerEventMajorCode majorCode);

        void VolumeSupportsAlternateDataStreams(string path, ServerEventMajorCode majorCode);

        void VolumeIsNotPrefixOfOtherVolumes(string path, ServerEventMajorCode majorCode);

        void VolumeCompatibility(string path, ServerEventMajorCode majorCode);

        void ValidateVolumeAccess(string volumePath, ServerEventMajorCode majorCode);

        /// <summary>
        /// Takes a prebuilt AssignmentAndDriveCompatibilityValidationResult and a systemOnly flag.
        /// The compatibility result itself is produced before this call.
        /// </summary>
        void ValidateRevertValidationResult(AssignmentAndDriveCompatibilityValidationResult validationResult, bool systemOnly, ServerEventMajorCode majorCode);

        /// <summary>
        /// Takes and returns int volume ids rather than Volume objects.
        /// </summary>
        IList<int> ValidateVolumesAreEmpty(IList<int> ids, ServerEventMajorCode majorCode);

        void ValidateNotDisablingAllActiveVolumes(IList<int> volumesToBeRemoved, ServerEventMajorCode majorCode);

        /// <summary>
        /// One of two overloads: this one takes id and Volume lists and returns void. The overload
        /// below takes one int id and returns a Volume.
        /// </summary>
        void ValidateVolumeExists(IList<int> volumeIds, IList<Volume> volumes, ServerEventMajorCode majorCode);

        /// <summary>
        /// Takes no event code and returns IList&lt;Volume&gt;.
        /// </summary>
        IList<Volume> ValidateMoveCvdTasksWithVolumeNotExists(IList<Volume> volumesToBeRemoved);

        IList<Volume> ValidateNotRemovingVolumeWhileRemovingCvds(IList<Volume> volumesToBeRemoved);

        /// <summary>
        /// Returns a bool and takes no event code, so callers decide for themselves what to do with
        /// the answer.
        /// </summary>
        bool IsVolumeTargetOfClone(Volume volume, ImageIdentifier biIdentifier);

        Volume ValidateVolumeExists(int id, ServerEventMajorCode majorCode);

        void ValidateVolumeActiveAndAccepting(Volume volume, ServerEventMajorCode majorCode);

        IList<Volume> VolumeNotBeingRemoved(IList<Volume> validVolumes, int fullListSize, ServerEventMajorCode majorCode);

        /// <summary>
        /// Same shape as VolumeNotBeingRemoved; only the event-code parameter name differs.
        /// </summary>
        IList<Volume> VolumeNotBeingForceRemoved(IList<Volume> validVolumes, int fullListSize, ServerEventMajorCode serverEventMajorCode);
        #endregion

        #region Task

        /// <summary>
        /// Task here resolves through the alias at the top of the file to
        /// Ralsalia.Common.SerializedObjects.Task.
        /// </summary>
        Task TaskExists(TaskId taskId, ServerEventMajorCode majorCode);

        void TasksExists(IList<TaskId> taskIds, IList<Task> tasks, ServerEventMajorCode majorCode);

        #endregion
        #region Collection

        /// <summary>
        /// A second Collection region; the id, the loaded Collection and the event code are all
        /// passed in.
        /// </summary>
        void CollectionExists(CollectionId collectionId, Collection collection, ServerEventMajorCode majorCode);
        #endregion

        #region Name & description

        /// <summary>
        /// Each name-and-description check takes both strings together. There is one method per
        /// entity kind: profile, policy, base image, BI rules, role, collection and volume.
        /// </summary>
        void ProfileNameAndDescriptionLengthOk(string name, string description, ServerEventMajorCode majorCode);

        void PolicyNameAndDescriptionLengthOk(string name, string description, ServerEventMajorCode majorCode);

        void BaseImageNameAndDescriptionLengthOk(string name, string description, ServerEventMajorCode majorCode);

        void BiRulesNameAndDescriptionLengthOk(string name, string description, ServerEventMajorCode majorCode);

        void RoleNameAndDescriptionLengthOk(string name, string description, ServerEventMajorCode majorCode);

        void CollectionNameAndDescriptionLengthOk(string name, string description, ServerEventMajorCode majorCode);

        void VolumeNameAndDescriptionLengthOk(string name, string description, ServerEventMajorCode majorCode);

        void FolderNameOk(string name, ServerEventMajorCode majorCode);

        /// <summary>
        /// Takes the parent FolderId beside the proposed name.
        /// </summary>
        void FolderNameIsNotAll(string name, FolderId parent, ServerEventMajorCode majorCode);
        #endregion







        void ValidateBiIsNotInMoveBiTask(ImageIdentifier imageIdentifier, ServerEventMajorCode majorCode);

        Policy VerifyPolicyExists(PolicyIdentifier policyIdentifier, ServerEventMajorCode majorCode);

        void BaseImageNameDoesntExist(string name, ServerEventMajorCode majorCode);
        void FolderExists(FolderId folderId, Folder folder, ServerEventMajorCode majorCode);
        /// <summary>
        /// The event-code parameter is named major here, but its type matches the other methods.
        /// </summary>
        void ValidateDriversExist(IList<DriverId> driverIds, IList<Driver> drivers, ServerEventMajorCode major);
        /// <summary>
        /// Takes ProfileId and Profile lists despite the method's name.
        /// </summary>
        void ValidateDriverLibraryExists(IList<ProfileId> profileIds, IList<Profile> profiles, ServerEventMajorCode majorCode);
        void ValidateFoldersExists(IList<FolderId> folderIds, IList<Folder> folders, ServerEventMajorCode majorCode);


        void ProfileDoesntExist(string name, ServerEventMajorCode majorCode);

        #region Folder
        /// <summary>
        /// The default for checkMgmt belongs to this interface declaration. A call made through an
        /// ISimpleValidations reference that omits it passes false, whatever default an
        /// implementing class declares.
        /// </summary>
        void ValidatePathIsDir(String path, ServerEventMajorCode majorCode, bool checkMgmt = false);

        void ValidateWritableDir(String path, ServerEventMajorCode majorCode);
        #endregion
        #region Task
        /// <summary>
        /// Task lists follow the same list-check shape, using the aliased Task type.
        /// </summary>
        IList<Task> ValidateTaskIsCancelable(IList<Task> tasks, int fullListSize, ServerEventMajorCode majorCode);

        IList<Task> ValidateTaskIsPauseable(IList<Task> tasks, int fullListSize, ServerEventMajorCode majorCode);
        #endregion
        #region Assignment
        /// <summary>
        /// The parameter list wraps onto a second line but keeps the list-check shape.
        /// </summary>
        IList<Assignment> AssignmentsNotInFinalState(IList<Assignment> assignments, int fullListSize,
            ServerEventMajorCode majorCode);
        #endregion

        /// <summary>
        /// Receives the work-queue entries from the caller instead of a session or store.
        /// </summary>
        void MoveServiceFilesTaskDoesNotExist(IList<WorkQueueEntity> taskList, ServerEventMajorCode majorCode);

        void ValidateIsBaseLayer(BaseImage baseImage, ServerEventMajorCode majorCode);

        void ValidateIsAppLayer(BaseImage layer, ServerEventMajorCode majorCode);

        void ValidateVolumeNotNull(Volume volume, ServerEventMajorCode majorCode);

        void ValidateVolumeNotSameAsCurrent(Volume currentVolume, Volume newVolume, ServerEventMajorCode majorCode);

        void VolumePathIsUncOrSpecific(string path, ServerEventMajorCode majorCode);

        void VolumeIsUncForNonSingleServer(string path, ServerEventMajorCode majorCode);

        /// <summary>
        /// Receives the IUsmtStore to consult from the caller.
        /// </summary>
        void NotCurrentlyImportingUsmt(IUsmtStore usmtStore, ServerEventMajorCode majorCode);

        void ValidateLayerRecording(Pvd cvd, ServerEventMajorCode majorCode);

        void ValidateNotRecordingAppLayers(Pvd cvd, ServerEventMajorCode eventCode);

        /// <summary>
        /// The remote address, user name and password are passed as plain strings.
        /// </summary>
        void ValidateFtpCredentials(String remoteAddress, String userName, String password, ServerEventMajorCode majorCode);
        /// <summary>
        /// Takes both the Pvds and the BaseImage layers in one call; the event-code parameter is
        /// named eventMajor.
        /// </summary>
        void ValidateExportVolume(IList<Pvd> pvds, IList<BaseImage> layers, ServerEventMajorCode eventMajor);

        #region RVM

        /// <summary>
        /// The RVM methods identify restrictions, source VMs, entitlements and instances by Guid,
        /// except where noted below.
        /// </summary>
        void ValidateRvmRestrictionsExist(IList<Guid> restrictionIds, IList<RvmRestriction> restrictions, ServerEventMajorCode majorCode);

        void ValidateRvmRestrictionsNotInUse(IList<RvmRestriction> restrictions, ServerEventMajorCode serverEventMajorCode);

        void ValidateAccess(RvmInstanceBase instance, ServerEventMajorCode serverEventMajorCode);

        /// <summary>
        /// Takes no event code.
        /// </summary>
        void ValidateSourceVmNotInUse(Guid sourceVmId);

        RvmEntitlement ValidateEntitlementExist(Guid entitlementId, ServerEventMajorCode majorCode);

        void ValidateInstanceUnique(Guid instanceId, ServerEventMajorCode majorCode);

        void ValidateRestrictionNotExpired(RvmRestriction restriction, ServerEventMajorCode serverEventMajorCode);

        RvmRestriction ValidateRvmRestrictionExists(Guid restrictionId, ServerEventMajorCode serverEventMajorCode);

        RvmSourceVm ValidateSourceVmExists(Guid sourceVmId, ServerEventMajorCode serverEventMajorCode);

        void ValidateSourceVmAlreadyExists(Guid sourceVmId, ServerEventMajorCode serverEventMajorCode);

        /// <summary>
        /// Takes a Guid. Guid is a value type, so the argument itself can never be null.
        /// </summary>
        void ValidateGuidIsNotNull(Guid guid, ServerEventMajorCode serverEventMajorCode);

        void ValidateUsernameIsNotNull(string username, ServerEventMajorCode serverEventMajorCode);

        RvmInstance ValidateInstanceExist(Guid instanceId, ServerEventMajorCode serverEventMajorCode);

        ActiveDirectoryEntity ValidateUserByUsernameIsInActiveDirectory(string username, ServerEventMajorCode serverEventMajorCode);

        ActiveDirectoryEntity ValidateUserBySidIsInActiveDirectory(string sid, ServerEventMajorCode serverEventMajorCode);

        /// <summary>
        /// Takes a long source VM id beside the name, although ValidateSourceVmExists takes a Guid.
        /// </summary>
        void ValidateSourceVmNameAlreadyExists(string sourceVmName, long sourceVmId, ServerEventMajorCode serverEventMajorCode);

        /// <summary>
        /// Likewise takes a long id rather than a Guid.
        /// </summary>
        void ValidateRestrictionNameAlreadyExists(string restrictionName, long restrictionId, ServerEventMajorCode serverEventMajorCode);

        /// <summary>
        /// Takes the old name as a string instead of an id, for comparing a new name against the
        /// current one.
        /// </summary>
        void ValidateRvmEntitlementNameAlreadyExists(string name, string oldName, ServerEventMajorCode serverEventMajorCode);

        void ValidateRvmEntitlementNameNotEmpty(string name, ServerEventMajorCode serverEventMajorCode);

        void ValidateGuidNotEmpty(Guid guid, ServerEventMajorCode serverEventMajorCode);

        void ValidateEntitlementPermissionsForUser(RvmEntitlement entitlement, string username, ServerEventMajorCode serverEventMajorCode);

        /// <summary>
        /// Returns IList&lt;RvmInstance&gt; for the given Guids rather than a filtered list.
        /// </summary>
        IList<RvmInstance> ValidateInstancesExist(IList<Guid> instanceIds, ServerEventMajorCode serverEventMajorCode);

        void ValidateDomainInfoIntegrity(Guid instanceId, ServerEventMajorCode serverEventMajorCode);

        /// <summary>
        /// Returns a string.
        /// </summary>
        string ValidateUsernameEqualsToTheExecutorUser(string userName, ServerEventMajorCode serverEventMajorCode);

        void ValidateInstanceWiped(RvmInstanceBase instance, ServerEventMajorCode serverEventMajorCode);

        /// <summary>
        /// Takes the target RvmInstanceState and returns the instance.
        /// </summary>
        RvmInstance ValidateInstanceStatusAllowedToChange(Guid instanceId, RvmInstanceState state, ServerEventMajorCode serverEventMajorCode);

        RvmInstance ValidateInstanceNotArchived(Guid instanceId, ServerEventMajorCode serverEventMajorCode);

        /// <summary>
        /// Certificates are identified by long ids.
        /// </summary>
        void ValidateAllCertificatesExists(IList<long> certificateIds, ServerEventMajorCode serverEventMajorCode);

        void ValidateLdapPathExists(string ldapPath, ServerEventMajorCode serverEventMajorCode);

        #endregion

        /// <summary>
        /// Returns a HashSet&lt;ImageIdentifier&gt; rather than a list of base images. Duplicate
        /// identifiers therefore collapse to one entry under the type's equality. The size argument
        /// is named count and the event code removeBiFailed.
        /// </summary>
        HashSet<ImageIdentifier> ValidateBaseImagesAreNotInUse(IList<BaseImageWithCvdCount> baseImages, int count, ServerEventMajorCode removeBiFailed);

        void ValidateContainersNonWinPe(IList<Container> containers, ServerEventMajorCode majorCode);

        RvmInstance ValidateInstanceNotRevoked(Guid instanceId, ServerEventMajorCode serverEventMajorCode);

        void ValidateLayerGroupInfo(IList<LayerGroup> groups, ServerEventMajorCode serverEventMajorCode);

        /// <summary>
        /// Takes one LayerGroup, spelled layerGoup, with the BaseImages to examine.
        /// ValidateAllBaseImagesSameOs below has the same parameters.
        /// </summary>
        void ValidateOneBaseLayerExist(LayerGroup layerGoup, IList<BaseImage> baseImages, ServerEventMajorCode serverEventMajorCode);

        void ValidateAllBaseImagesSameOs(LayerGroup layerGoup, IList<BaseImage> baseImages, ServerEventMajorCode serverEventMajorCode);

        /// <summary>
        /// Takes int server ids.
        /// </summary>
        void ValidateLastManagementNode(IList<int> serverIds, ServerEventMajorCode serverEventMajorCode);

        /// <summary>
        /// Takes no event code; the size is a long.
        /// </summary>
        void ValidateVolumeHasEnoughDiskSpaceForMongoNode(Volume volume, long replicaNodeSize);

        /// <summary>
        /// Receives a health flag already computed by the caller, rather than anything to inspect.
        /// </summary>
        void ValidateMongoReplicaIsHealthy(bool isHealthy);
        /// <summary>
        /// Takes the path as a String and no event code.
        /// </summary>
        void ValidateTargetPathIsRoot(String newVolume);
    }
}
