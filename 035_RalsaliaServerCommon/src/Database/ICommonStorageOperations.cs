using System;
using System.Collections.Generic;
using NHibernate.Criterion;
using NHibernate;
using Ralsalia.Server.Common.Entities;
using Message = Ralsalia.Server.Common.MessageQueue.Message;
using MessageType = Ralsalia.Server.Common.MessageQueue.MessageType;
#region using
using Ralsalia.Server.Common.Logging;
using Ralsalia.Server.Common.DataStructures;
using ContainerType = Ralsalia.Common.ContainerType;
using ServerNode = Ralsalia.Common.SerializedObjects.ServerNode;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using System.DirectoryServices.AccountManagement;
using Ralsalia.Server.Common.FileSystem.Flattening;
using Ralsalia.Common;
using Ralsalia.Common.Signatures;
using FolderId = Ralsalia.Common.SerializedObjects.FolderId;
using GroupId = Ralsalia.Common.SerializedObjects.GroupId;
using Profile = Ralsalia.Server.Common.Entities.Profile;
using Task = Ralsalia.Common.SerializedObjects.Task;
#endregion

namespace Ralsalia.Server.Common.Database
{
    /// <summary>
    /// Every member except ClearActionFlags, both SetActionFlags overloads, the list overload of
    /// SetContainerState, SetUploadCounterForCaptureTask, StoreArchiveInfo, SetCvdPendingRemoval
    /// and ListDataTransactions takes the caller's NHibernate session as its first argument. Those
    /// few receive only entities or a prepared criteria. Task, Message, MessageType, ServerNode,
    /// Profile, FolderId and GroupId are the types picked by the using aliases above.
    /// </summary>
    public interface ICommonStorageOperations
    {
        BaseImage GetBaseImageByNameAndVersions(ISession session, string name, int majorVersion, int minorVersion, bool includeObsolete);
        BaseImage GetBaseImageByBiIdentifier(ISession session, ImageIdentifier biIdentifier, bool includeObsolete);

        Policy GetPolicyByIdentifier(ISession session, PolicyIdentifier policyIdentifier, bool includeObsolete);

        IList<Policy> GetAllPolicies(ISession session, bool includeObsolete);

        PolicyWithCvdCount GetPolicyWithCvdCountByIdentifier(ISession session, PolicyIdentifier policyIdentifier, bool includeObsolete);

        void RemovePolicyStoreEntity(ISession s, short type);

        /// <summary>
        /// The short type is the key shared with GetImageStoreEntity, so an image stored under one
        /// value is read back with that same value.
        /// </summary>
        void SetImageStoreEntity(ISession s, byte[] image, short type);

        ImageStore GetImageStoreEntity(ISession s, short type);

        IList<Pvd> GetAllCvdsWithVolume(ISession session);

        IList<Pvd> GetCvdsResidingOnVolume(ISession session, Volume volume);

        long GetNumberOfCentralizingCvdsResidingOnVolume(ISession session, Volume volume);

        long GetNumberOfSteadyStateCvdsResidingOnVolume(ISession session, Volume volume);

        long GetNumberOfCentralizingCvdsOnServer(ISession session, int serverId);

        long GetNumberOfSteadyStateCvdsOnServer(ISession session, int serverId);

        /// <summary>
        /// Get CVD from DB
        /// </summary>
        /// <param name="session"></param>
        /// <param name="pvdId"></param>
        /// <returns></returns>
        Pvd GetCvd(ISession session, PvdId pvdId);

        /// <summary>
        /// Get CVD from DB
        /// </summary>
        /// <param name="session"></param>
        /// <param name="pvdId"></param>
        /// <param name="includePendingRemoval"></param>
        /// <returns></returns>
        Pvd GetCvd(ISession session, PvdId pvdId, bool includePendingRemoval);

        IList<Pvd> GetCvds(ISession session, IEnumerable<PvdId> pvdIds);

        Pvd GetCvdWithLayersAndVolume(ISession session, PvdId cvdId);

        Pvd GetCvdWithLayersAndVolume(ISession session, ContainerId containerId);

        Pvd GetCvdWithContainer(ISession session, PvdId pvdId);

        Pvd GetCvdWithContainer(ISession session, PvdId pvdId, bool includePendingRemoval);

        /// <summary>
        /// This returns a Container rather than void. Continue with the returned instance, since
        /// the signature does not promise it is the object that was passed in. The same holds for
        /// AddAlarm, AddEvent, AddSubTransaction and the AddRvm* members.
        /// </summary>
        Container AddContainer(ISession session, Container container);

        Container GetContainer(ISession session, string agn, string guid, string bios, string instanceId);

        /// <summary>
        /// Get Container from DB
        /// </summary>
        /// <param name="session"></param>
        /// <param name="containerId"></param>
        /// <returns></returns>
        Container GetContainer(ISession session, ContainerId containerId);

        /// <summary>
        /// Base images are addressed here and in GetBaseImages and RemoveBaseImageFromMissingVolume
        /// by a plain int. GetBaseImageByBiIdentifier, BaseImageExists, DeleteBaseImage and
        /// HideBaseImage use an ImageIdentifier instead.
        /// </summary>
        BaseImage GetBaseImage(ISession session, int id);

        IList<BaseImage> GetBaseImages(ISession session, IEnumerable<int> biIds);

        IList<BaseImage> GetAllBaseImages(ISession session);

        Collection GetCollection(ISession session, CollectionId id);

        void BatchUpdateTasksStatus(ISession session, int serverId);

        int CountAssociatedTasks(ISession session, PvdId cvdId);

        int CountAssociatedTasksTypes(ISession session, PvdId cvdId, WorkTasks task);

        int CountAssociatedTasksTypes(ISession session, PvdId cvdId, IEnumerable<WorkTasks> task);

        IList<Pvd> GetAssociatedCvds(ISession session, TaskId taskId);

        bool ShouldFlatteningTaskExecute(ISession session, PvdId pvdId, long taskId);

        bool ShouldImportDriversTaskExecute(ISession session, long taskId);

        WorkQueueEntity GetWorkTask(ISession session, TaskDispatcherType testDispatcherType, int owner);

        IList<WorkQueueEntity> ListWorkQueue(ISession session);

        /// <summary>
        /// This filters by raw short values, unlike GetTasksForCvd and GetTasksForCvds, which take
        /// WorkTasks values.
        /// </summary>
        IList<WorkQueueEntity> GetTasks(ISession session, IList<short> taskTypes);

        /// <summary>
        /// Entering a new entry to the TaskQueue
        /// createing flattening WorkTask based on CVD ID
        /// </summary>
        /// <param name="session"></param>
        /// <param name="entity"></param>
        /// <param name="list">a list of cvds to associate with the task</param>
        /// <returns>Task Id</returns>
        long EnqueueWorkTask(ISession session, WorkQueueEntity entity, IEnumerable<PvdId> list);

        bool AttachCvdsToWorkTask(ISession session, TaskId taskId, IEnumerable<PvdId> list);

        /// <summary>
        /// UpdateWorkTask, UpdateWorkTaskState and RemoveWorkTask address an entry by the raw long
        /// that EnqueueWorkTask returns. AttachCvdsToWorkTask, GetAssociatedCvds and the user task
        /// members take a TaskId instead, so check which kind of id a caller holds before passing
        /// it on.
        /// </summary>
        void UpdateWorkTask(ISession session, long taskId, string taskData);

        /// <summary>
        /// firstFailureInSequence is nullable while failuresInSequence is a plain int. A caller
        /// with no failure time to record passes null for the first.
        /// </summary>
        void UpdateWorkTask(ISession session, long taskId, string taskData, DateTime dueDate, bool executing, int owner,
                                   WorkQueueEntityAction immediateAction, DateTime? firstFailureInSequence,
                                   int failuresInSequence);

        /// <summary>
        /// This takes only executing and owner, whereas the full UpdateWorkTask overload also takes
        /// data, due date, immediate action and failure fields.
        /// </summary>
        void UpdateWorkTaskState(ISession session, long taskId, bool executing, int owner);

        void RemoveWorkTask(ISession session, long id);

        IQueryResult<Container> ListContainers(ISession session, PvdId pvdId, bool showContainersPendingServerAction);

        /// <summary>
        /// Get CVDs that are waiting for specific BI
        /// </summary>
        /// <param name="session"></param>
        /// <param name="bi"></param>
        /// <returns>List of CVD that are waiting for BI</returns>
        IList<Pvd> GetBiPendingCvds(ISession session, BaseImage bi);

        IList<BaseImage> GetAllNotObsoleteBIsToClone(ISession session, int volumeId);

        IList<Volume> GetLayerVolumes(ISession session, ImageIdentifier biId);

        IList<ImageIdentifier> GetLayersOnVolume(ISession session, int volumeId);

        IList<ImageIdentifier> GetLayersOnCvdsVolume(ISession session, PvdId cvdId, IList<int> biIds);

        IList<BaseImageWithCvdCount> GetAllAppLayersForCvds(ISession session, IList<PvdId> cvdIds);
        IList<BaseImage> GetAllAppLayersForCollections(ISession session, IList<CollectionId> collectionIds);

        IList<BaseImageWithCvdCount> GetAllAppLayersWithAssignedStatusForCvds(ISession session, IList<PvdId> cvdIds);

        /// <summary>
        /// Each List* member that returns ICriteria hands back a query that has not run yet.
        /// NHibernate executes it only when List, UniqueResult or a similar call is made. Callers
        /// may add restrictions, ordering or paging first, and must run it while the session passed
        /// in is still open.
        /// </summary>
        ICriteria ListDbAuditEvents(ISession session);

        ICriteria ListDbBIs(ISession session);

        ICriteria ListDbAppLayers(ISession session);

        ICriteria ListDbBisIncludeObsolete(ISession session);

        ICriteria ListDbBisWithCvdCount(ISession session);

        ICriteria ListDbContainers(ISession session, ContainerType containerType);

        ICriteria ListDbDataTransaction(ISession session, PvdId pvdId);

        ICriteria ListDbDataTransaction(ISession session, PvdId pvdId, TransactionType type);

        ICriteria ListDbDataTransaction(ISession session, PvdId pvdId, TransactionType type, string pvdName, BaseImage baseImage);

        ICriteria ListDbDataTransaction(ISession session, PvdId pvdId, TransactionType type,
            string pvdName, BaseImage baseImage, int majorVersion, int minorVersion);

        ICriteria ListDbAlarms(ISession session);

        ICriteria ListDbEvents(ISession session);

        ICriteria ListOpenAlarms(ISession session);

        ICriteria ListDbGroups(ISession session, RoleId roleId);

        ICriteria ListDbPolicies(ISession session);

        ICriteria ListAllDbPolicies(ISession session);

        ICriteria ListDbPoliciesWithCvdCount(ISession session);

        ICriteria ListDbServers(ISession session);

        ICriteria ListDbGatewayServers(ISession session);

        ICriteria ListDbTasks(ISession session);

        /// <summary>
        /// This takes the same two flags as GetMountedVolumeList but returns an unexecuted criteria
        /// instead of a list.
        /// </summary>
        ICriteria ListDbMountedVolumes(ISession session, bool includeUserBlocked, bool includeRemoving);

        ICriteria ListDrivers(ISession session);

        SubTransaction AddSubTransaction(ISession s, SubTransaction subTransaction, bool isRealTransaction, bool isUpload, IEventLogger eventLogger);

        void RemoveDevice(ISession session, ContainerId containerId);

        void RemoveDevices(ISession session, PvdId cvdId);

        long EnqueueMessage(ISession session, MessageType messageType, int destinationServerId, string data);

        void DeleteMessage(ISession session, long id);

        /// <summary>
        /// This returns at most one Message for the destination server rather than a batch. The
        /// overload below also takes a set of message types to leave out.
        /// </summary>
        Message GetMessage(ISession session, int destinationServerId);

        Message GetMessage(ISession session, int destinationServerId, IEnumerable<MessageType> notOfType);

        bool BaseImageExists(ISession session, ImageIdentifier biIdentifier);

        /// <summary>
        /// Remove CVD from Collections
        /// </summary>
        /// <param name="session"></param>
        /// <param name="pvd"></param>
        void RemoveCvdFromCollections(ISession session, Pvd pvd);

        /// <summary>
        /// Remove CVD from DB, also removing it from DBCentralized, and from LayerRelations
        /// </summary>
        /// <param name="session"></param>
        /// <param name="pvdId"></param>
        void RemoveCvd(ISession session, PvdId pvdId);

        /// <summary>
        /// Sets all CVDs associated with the specified BI to not be tied to any BI (used when removing a BI and the file backing it is not present).
        /// </summary>
        /// <param name="session"></param>
        /// <param name="biId">The ID used to fetch the BI</param>
        void RemoveBaseImageFromMissingVolume(ISession session, int biId);

        /// <summary>
        /// This links a user task, addressed by TaskId, to a work queue entry, addressed by a long
        /// as returned from EnqueueWorkTask. The parameter is nullable, so null can be passed when
        /// there is no entry to link.
        /// </summary>
        void UpdateTaskWorkQueueId(ISession session, TaskId taskId, long? workQueueId);

        void UpdateTaskEndTime(ISession session, TaskId taskId);

        void UpdateTaskStatus(ISession session, TaskId taskId, TaskStatusCode statusCode, string status, int progress);

        void CancelTask(ISession session, TaskId taskId);

        Alarm AddAlarm(ISession session, Alarm newAlarm);

        /// <summary>
        /// transactionTypes is a plain array, not params, so callers build the array even for a
        /// single type.
        /// </summary>
        SubTransaction GetLastCvdSubTransactionInProgress(ISession s, PvdId cvdId, TransactionType[] transactionTypes);

        long GetCvdOperationProgress(ISession s, PvdId cvdId);

        Event AddEvent(ISession session, Event newEvent, TimeSpan duration);

        void MarkContainerAsPendingServerAction(ISession session, ContainerId containerId);

        void MarkContainersAsPendingServerAction(ISession session, IEnumerable<Container> containers);

        void MarkContainersAsPendingServerAction(ISession session, IEnumerable<Pvd> pvds);

        /// <summary>
        /// Marks a CVD and it associated container for removal upon next rendezvous with the managemnet server.
        /// Sets eligible for garbage collection.
        /// </summary>
        /// <param name="session">An active NHibernate session</param>
        /// <param name="pvdId">The unique identifier of the CVD to mark for removal</param>
        void MarkCvdAndContainersForRemoval(ISession session, PvdId pvdId);

        void MarkCvdsAndContainersForRemoval(ISession session, IEnumerable<PvdId> pvdIds, bool clearActualAssignments);

        IList<Pvd> MarkCvdsForRemoval(ISession session, IEnumerable<PvdId> cvdIds, bool clearActualAssignments);

        void ClearActualAssignment(ISession s, Pvd cvd);

        /// <summary>
        /// flags is a params array, so a call that names no flags passes an empty array, not null.
        /// The same holds for both SetActionFlags overloads.
        /// </summary>
        void ClearActionFlags(Pvd cvd, params ActionFlags[] flags);

        void SetContainerState(ISession session, ContainerId containerId, ContainerMode mode);

        /// <summary>
        /// This overload takes no session and no ids, only the container entities themselves, while
        /// the overload above takes a session and a ContainerId.
        /// </summary>
        void SetContainerState(IEnumerable<Container> containers, ContainerMode mode);

        void SetContainerExternal(ISession session, ContainerId containerId, bool external);

        void ConditionalAutoSuspend(ISession session, ContainerId containerId);

        int CountGroups(ISession session, RoleId role);

        bool RemovePendingLayers(ISession session, PvdId pvdId);

        bool RemovePendingLayers(ISession s, Pvd cvd);

        void SetAssignmentStatusForAllCvdAssignments(ISession session, PvdId pvdId, AssignmentStatus status);

        void SetAssignmentStatus(ISession session, PvdId pvdId, EndPointImageInfo imageInfo, AssignmentType? type, AssignmentStatus status);

        /// <summary>
        /// Update status of layer assignment.
        /// </summary>
        /// <param name="session">The NH session.</param>
        /// <param name="pvdId">The cvd id.</param>
        /// <param name="layerId">The layer id as it is now been sent to the desktop. The returned object of GetPendingLayers should be used. Can be null for base layer.</param>
        /// <param name="type">Type of assignment.Can be null for base assignment.</param>
        /// <param name="status">Status value to set.</param>
        void SetLayerAssignmentStatus(ISession session, PvdId pvdId, ImageIdentifier layerId, AssignmentType? type, AssignmentStatus status);

        /// <summary>
        /// volumeId is nullable, so null can be passed. CancelPendingAssignments takes the same
        /// identifier and volume pair.
        /// </summary>
        IList<Assignment> GetAssignmentsPendingBiClone(ISession session, ImageIdentifier biIdentifier, int? volumeId);

        IList<Assignment> GetAssignmentsWithAssociations(ISession session, IEnumerable<Int64> assignmentIds);

        IList<Assignment> GetCurrentLayerAssignments(ISession session, Pvd cvd);

        IList<Assignment> GetCurrentAssignments(ISession session, Pvd cvd);

        void CancelAllPreviousAssignments(ISession session, IEnumerable<Pvd> pvds);

        void CancelPreviousAssignments(ISession session, IEnumerable<Pvd> pvds, LayerType type);

        /// <summary>
        /// This method iterates on all current assignments on all CVDs that are not attached to the new BIs in pendingLayers
        /// and updates their pending values appropriately.
        /// </summary>
        /// <param name="session">NHibernate session.</param>
        /// <param name="biIdentifier">The new base image id. can be null</param>
        /// <param name="volumeId">The volume to use. If biId is not null, will be used to create a new identifier</param>
        void CancelPendingAssignments(ISession session, ImageIdentifier biIdentifier, int? volumeId);

        void CancelAssignments(ISession session, ICollection<Assignment> assignments);

        void HandleAssignmentCancellation(ISession session, IList<Assignment> assignments);

        IList<Assignment> CalculateAndSetNewPendingValues(ISession session, IList<Assignment> assignments);

        /// <summary>
        /// Task is the serialized task type chosen by the alias in the using list, not
        /// System.Threading.Tasks.Task. GetUserTasks returns a list of the same type.
        /// </summary>
        Task GetUserTask(ISession session, TaskId taskId);

        /// <summary>
        /// Fetches the task ids of all active tasks and dispatchers (WQueueHolder).
        /// </summary>
        /// <param name="session">Active NH session.</param>
        /// <returns>A list containing the ids of the active tasks.</returns>
        IList<long> GetActiveWorkTasks(ISession session);

        /// <summary>
        /// Return user tasks from the specific task ids.
        /// </summary>
        /// <param name="session">NH session.</param>
        /// <param name="taskIds">Ids of tasks to return.</param>
        /// <param name="includeObsolete">Should obsolete tasks be retrieved as well.</param>
        /// <returns>List of user tasks.</returns>
        IList<Task> GetUserTasks(ISession session, IEnumerable<TaskId> taskIds, bool includeObsolete);

        /// <summary>
        /// types is a params array in all three GetTasksFor* overloads. Omitting it passes an empty
        /// array, not null.
        /// </summary>
        IList<WorkQueueEntity> GetTasksForCvd(ISession session, PvdId pvdId, params WorkTasks[] types);

        IList<WorkQueueEntity> GetTasksForCvds(ISession session, IEnumerable<Pvd> pvds, params WorkTasks[] types);

        IList<WorkQueueEntity> GetTasksForCvds(ISession session, IEnumerable<PvdId> pvdIds, params WorkTasks[] types);

        /// <summary>
        /// Fetch a domain group entry from the database.
        /// </summary>
        /// <param name="session">NH session</param>
        /// <param name="groupId">ID of the group to retrieve</param>
        /// <returns>The DomainGroup instance from the database.</returns>
        DomainGroup GetGroup(ISession session, GroupId groupId);

        BiRulesDetails GetBiRulesDetails(ISession session, BIRulesId biRulesId, bool includeObsolete);

        IList<BiRulesDetails> GetBiRulesDetails(ISession session, IEnumerable<BIRulesId> biRulesIds, bool includeObsolete);

        ServerNode GetServerNodeByGuid(ISession session, Guid guid);

        void UnregisterServer(ISession session, Guid serverGuid, IEventLogger eventLogger, bool quiteLogging);

        ServerNode GetObsoleteServerNodeByGuid(ISession session, Guid guid);

        IList<ConfigEntity> GetServerConfigList(ISession session);

        ConfigEntity GetServerConfigParam(ISession session, string key);

        void SetConfigParam(ISession session, string key, string value);

        void RemoveConfigParam(ISession session, string key);

        IList<ServerNode> GetServerList(ISession session);

        /// <summary>
        /// Get server node list.
        /// </summary>
        /// <param name="session">NH session.</param>
        /// <returns>Server node list.</returns>
        IList<ServerNode> GetServerNodeList(ISession session);

        ServerNode GetManagementNode(ISession session);

        IList<Volume> GetMountedVolumeList(ISession session, bool includeUserBlocked, bool includeRemoving);

        void SetVolumeState(ISession session, int id, VolumeState state);

        void SetVolumeUserState(ISession session, int id, VolumeUserState state);

        void BatchUpdateContainerConnectStatus(ISession session, int serverId, ContainerState attributes);

        ServerNode GetServerNodeById(ISession session, int serverId);

        void UpdateVolumeBlockSize(ISession session, int volumeId, long blockSize);

        void UpdateVolumeCapacity(ISession session, int volumeId, long capacity, long freeSpace);

        /// <summary>
        /// Fetch a volume instance from the database according to its identifier.
        /// </summary>
        /// <param name="session">NH session.</param>
        /// <param name="volumeId">The unique identifier of the volume to retrieve.</param>
        /// <returns>The volume instance, null if not found.</returns>
        Volume GetVolume(ISession session, int volumeId);

        /// <summary>
        /// Fetch a volume instance from the database according to its identifier. Includes number of containers.
        /// </summary>
        /// <param name="session">NH session.</param>
        /// <param name="volumeId">The unique identifier of the volume to retrieve.</param>
        /// <returns>The volume instance, null if not found.</returns>
        VolumeWithCvdCount GetVolumeWithCvdCount(ISession session, int volumeId);

        /// <summary>
        /// Fetch a volume instance from the database according to the CVDs identifier.
        /// </summary>
        /// <param name="session">NH session.</param>
        /// <param name="cvdId">The unique identifier of the CVD.</param>
        /// <returns>The volume instance, null if not found.</returns>
        Volume GetVolume(ISession session, PvdId cvdId);

        /// <summary>
        /// Returns a list of volumes according to a given list of unique identifiers.
        /// </summary>
        /// <param name="session">NH session.</param>
        /// <param name="volumeIds">A list of volume identifiers.</param>
        /// <returns>List of volumes, null if empty or not found.</returns>
        IList<Volume> GetVolumes(ISession session, IEnumerable<int> volumeIds);

        /// <summary>
        /// Returns a list of all volumes.
        /// </summary>
        /// <param name="session">NH session.</param>
        /// <returns>List of volumes, null if not found.</returns>
        IList<Volume> GetAllVolumes(ISession session);

        Guid GetStorageGuid(ISession session);

        void UpdateAdGroups(ISession s, ContainerId containerId, string activeDirectoryGroups);

        IList<Container> ListActiveBranchReflectors(ISession session, bool includePaused);

        void UpdateCvdVolume(ISession session, PvdId cvdId, Volume volume);

        IList<BaseImage> GetCvdActualAppLayers(ISession s, PvdId cvdId);

        IList<BaseImage> GetCvdPendingAppLayers(ISession s, PvdId cvdId);

        IList<CvdBaseImageRelation> GetAppLayersRelationsForCvds(ISession s, IList<long> cvdIds);

        IList<BaseImage> GetRecodingAppLayers(ISession s, PvdId cvdId);

        void SetCvdInitialPendingLayers(ISession s, Pvd cvd, BaseImage bi, IList<BaseImage> layers);

        void UpdateCvdActualLayers(ISession s, PvdId cvdId, BaseImage bi, IList<BaseImage> layers);

        void UpdateCvdPendingLayers(ISession s, PvdId cvdId, BaseImage bi, IList<BaseImage> layers);

        /// <summary>
        /// Use when starting recording. Will be handling the actual state of recording.
        /// </summary>
        /// <param name="s">The NH session.</param>
        /// <param name="cvdId">The CVD id to update.</param>
        /// <param name="layers">The list of new recording layers.</param>
        void UpdateRecordingAppLayers(ISession s, PvdId cvdId, IList<BaseImage> layers);

        /// <summary>
        /// This executes a criteria built elsewhere, such as one returned by the
        /// ListDbDataTransaction overloads. It takes no session, so the criteria must still belong
        /// to an open session when it is passed in.
        /// </summary>
        IList<DataTransaction> ListDataTransactions(ICriteria basedOnCriteria);

        int ColumnLength(ISession session, string tableName, string columnName);

        IList<Container> GetObsoleteConnectedContainers(ISession session);

        IList<Container> GetContainers(ISession session, IEnumerable<ContainerId> containerIds);

        IList<Container> GetContainersWithObjects(ISession session, IEnumerable<ContainerId> containerIds);

        Container GetContainerWithObjects(ISession session, ContainerId containerId);

        /// <summary>
        /// Sets the pending restore token, the service will perform the restore operation and then switch the pending and
        /// actual tokens.
        /// </summary>
        /// <param name="session">An active DB session.</param>
        /// <param name="pvdId">The CVD to restore.</param>
        /// <param name="token">A transaction id of the restore point.</param>
        void SetPendingRestoreToken(ISession session, PvdId pvdId, string token);

        DateTime GetSystemUtcTime(ISession session);

        /// <summary>
        /// This takes no session, like ClearActionFlags. The list overload below takes a session
        /// and several CVDs at once.
        /// </summary>
        void SetActionFlags(Pvd cvd, params ActionFlags[] actionFlags);

        void SetActionFlags(ISession session, IList<Pvd> cvds, params ActionFlags[] flags);

        /// <summary>
        /// Set the upload counter for the desktop
        /// </summary>
        /// <param name="cvd">The container that holds the PVD to be
        /// changed</param>
        void SetUploadCounterForCaptureTask(Pvd cvd, int count);

        /// <summary>
        /// Qualified with Entities so it names the entity Driver type. The two lookups below return
        /// the same qualified type.
        /// </summary>
        IList<Entities.Driver> GetAllDrivers(ISession session);

        bool HasDrivers(ISession session);

        Entities.Driver GetDriverByLogicalId(ISession s, Signature signature);

        Entities.Driver GetDriverBySignature(ISession s, Signature signature);

        void UpdateCvdUsers(ISession session, PvdId pvdId, UserProfile[] newProfiles);

        IList<CvdUserProfile> FetchCvdUsers(ISession session, PvdId cvdId);

        void UpdateCvdUserBinding(ISession session, PvdId cvdId, CvdUserBinding binding, string webAccessUserSid);

        int RegisterServer(ISession session, Guid serverGuid, string name, bool reregister, IEventLogger eventLogger, string version);

        int RegistGatewayServer(ISession session, GatewayServerNode node);

        /// <summary>
        /// This takes the guid as a string, unlike GetServerNodeByGuid and GetInstance, which take
        /// Guid. A caller holding a Guid converts it to text first.
        /// </summary>
        GatewayServerNode GetGatewayWithGuid(ISession session, string guid);

        int RegisterManagementServer(ISession session, Guid serverGuid, string name, bool reregister, IEventLogger eventLogger);

        IList<Folder> GetFolders(ISession session, IEnumerable<FolderId> folderIds);

        ICriteria ListDbContainersFiltered(ISession session, ContainerType type, bool includeBr);

        ICriteria ListConnectedContainers(ISession session);

        IList<Assignment> CancelTasksLayerAssignments(ISession session, IEnumerable<TaskId> taskIds);

        void SetSysReportToken(ISession session, ContainerId containerId, long sysReportToken);

        void ResetSysReportToken(ISession session, ContainerId containerId);

        /// <summary>
        /// The result is a bare string array, so nothing in it ties a path back to its Folder. Use
        /// GetFoldersPaths when that link is needed.
        /// </summary>
        string[] GetFolderPaths(ISession session, ICollection<Folder> folders);

        Folder AddFolder(ISession session, string name, FolderId parentId);

        FolderId CreateOrGetFolderByPath(ISession session, string path, FolderId parentId);

        void UpdateServerDownStatus(ISession session, int serverId);

        /// <summary>
        /// Unlike EnqueueMessage, this returns nothing, so callers get no ids for the queued
        /// messages.
        /// </summary>
        void EnqueueMessages(ISession session, IList<Message> messages);

        /// <summary>
        /// osManipulationMap is a dictionary, so each OSVersion key maps to exactly one other
        /// OSVersion.
        /// </summary>
        IList<ContainerId> FilterContainersMatchingProfile(ISession session, IEnumerable<ContainerId> containerIds,
                                                           Profile profile,
                                                           IDictionary<OSVersion, OSVersion> osManipulationMap);

        /// <summary>
        /// Restore reference CVD with base image's details.
        /// </summary>
        /// <param name="session">The NH session.</param>
        /// <param name="cvdId">The reference cvd id to restore.</param>
        /// <returns>Updated reference CVD.</returns>
        Pvd ResetReferenceCvd(ISession session, PvdId cvdId);

        /// <summary>
        /// Copy the reference CVD assigned image/version details to an equal layer entry.
        /// Used to track the currently-running reference CVD, for finalizing purposes.
        /// </summary>
        void CopyReferenceCvdDetailsToLayer(ISession session, PvdId cvdId, ImageIdentifier biIdentifier, bool obsolete);

        IList<Profile> GetProfiles(ISession session, bool fetchFolders);

        IList<Profile> GetProfilesWithDrivers(ISession session);

        /// <summary>
        /// The result is keyed by Folder, so each folder has at most one path in it, even if it
        /// appears twice in the input.
        /// </summary>
        IDictionary<Folder, string> GetFoldersPaths(ISession session, IEnumerable<Folder> folders);

        /// <summary>
        /// getNewVersion maps one ImageVersion to another, so the caller supplies the version rule
        /// used during the revert. The four counts are separate longs, with the efs figures passed
        /// apart from fileCount and cvdSize.
        /// </summary>
        void UpdateCvdAndDeviceOnRevertToSnapshot(ISession session, PvdId cvdId, ExtendedArchiveInfo archiveInfo, CvdObjects cvdObjects, bool updateMinimalSetTime, Func<ImageVersion, ImageVersion> getNewVersion, long fileCount, long cvdSize, long efsSize, long efsFileCount, bool systemOnly, DomainInfo domainInfo);

        /// <summary>
        /// Retrieve the number of profiles saved in the server
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        long CountProfiles(ISession session);

        long CountDrivers(ISession session);

        /// <summary>
        /// Sets pending state to description and start creation time
        /// and also sets queue entry time to now and sets pre operation time to null.
        /// </summary>
        void SetPendingState(ISession session, ContainerId containerId, PendingState newState);

        /// <summary>
        /// Will set a container to pending state new only if it was in previous pending state.
        /// </summary>
        /// <param name="session">The NH session.</param>
        /// <param name="originalState">The previous state.</param>
        /// <param name="newState">The new state.</param>
        void SwapPendingState(ISession session, PendingState originalState, PendingState newState);

        bool CouldObsoleteCvdsBeRemovedOnVolume(ISession session, int volumeId);

        /// <summary>
        /// Updates the pending removal flag for the CVD
        /// </summary>
        /// <param name="cvd">The CVD to update</param>
        void SetCvdPendingRemoval(Pvd cvd);

        /// <summary>
        /// Delete a base image from the system.
        /// </summary>
        /// <param name="session">NH session.</param>
        /// <param name="biIdentifier">BI identifier to remove.</param>
        void DeleteBaseImage(ISession session, ImageIdentifier biIdentifier);

        /// <summary>
        /// Set an image hidden status to true or false.
        /// </summary>
        /// <param name="session">NH session.</param>
        /// <param name="biIdentifier">BI identifier to remove.</param>
        /// <param name="toHide">True to hide, false to make visible.</param>
        void HideBaseImage(ISession session, ImageIdentifier biIdentifier, bool toHide);

        /// <summary>
        /// Undeletes device by removing the device from the device recycle bin so that it will no longer be preserved by the server.
        /// </summary>
        /// <param name="session">NH session.</param>
        /// <param name="containerId">The ID of the container to undelete.</param>
        /// <param name="pvdId">The ID of the CVD to undelete.</param>
        void UndeleteDevice(ISession session, ContainerId containerId, PvdId pvdId);

        void Lock(ISession session, object obj);

        void StoreNetRateAverages(ISession session, IList<ContainerNetRates> netRates);

        void UpdateContainerRateOnDisconnect(ISession session, ContainerId containerId);

        void ResetBranchReflectorId(ISession session, ContainerId containerId);

        void ResetBranchReflectorReference(ISession session, IEnumerable<ContainerId> disabledBranchReflectors);

        void UpdateSubnetInfosAndCurrentIp(ISession session, Container container, AgentInformation agentInfo);

        void UpdateSubnetInfos(ISession session, ContainerId containerId, string[] subnets);

        IEnumerable<Container> GetMatchingBranchReflectors(ISession session, ContainerId containerId, bool includeSites, bool includePaused);

        Container ConfigureBranchReflector(ISession session, ContainerId containerId,
                                           int maxConnections, int cacheSizeInGb, string[] subnets, string cacheDrive);

        string[] GetBranchReflectorSubnets(ISession session, ContainerId containerId);

        CvdName FindCvdNameId(ISession session, string cvdName);

        void UpgradeAllPolicies(ISession session, int newFactoryPolicyVersion);

        void StoreArchiveInfo(Pvd pvd);

        void UpdateReportStatus(ISession session, ReportId reportId, ReportStatus status);

        Report GetReport(ISession session, ReportId reportId);

        IList<BaseImageWithCvdCount> GetAllEligibleAppLayers(ISession session);

        bool ValidateCvdCouldBeFinalized(ISession session, PvdId referenceCvdId);

        void CloseAllOpenedTransactionsOnCvd(ISession s, PvdId cvdId);

        Volume UpdateVolumeStat(ISession session, int id, long statSisPointers, long statVirtualPointers, long statGen1Entries, long statGen2Entries, long statDiffFiles, long statSmallFiles, long statMetaSisEntries);

        /// <summary>
        /// Updates various iops statistics.
        /// </summary>
        /// <param name="session">NH session.</param>
        /// <param name="iopsStat">A list of all IOPS and containters id.</param>
        void UpdateIopsFileSystemStat(ISession session, IList<IopsStat> iopsStat);

        IList<PvdId> FindPendingIntegrityCheckCvdsForScan(ISession session, int taskLimit, int taskLimitPerVolume);

        IList<PvdId> FindPendingLightIntegrityCheckCvdsForScan(ISession session, int taskLimit, int taskLimitPerVolume);

        /// <summary>
        /// The caller passes now instead of the method reading a clock, so one fixed time can be
        /// used for a whole scan pass. Both thresholds are longs named in seconds; for example, one
        /// day is 86400.
        /// </summary>
        IList<PvdId> FindNextCvdCandidateForCvdIntegrityLightScan(ISession session, DateTime now, long cvdNotScannedMoreThanSeconds, long cvdFailedToScanMoreThanSeconds);

        /// <summary>
        /// scanTime is nullable, so null can be passed as well as a time.
        /// </summary>
        void SetCvdLastScanTime(ISession session, PvdId cvdId, DateTime? scanTime);

        void MarkCvdNeedIntegrityCheck(ISession session, PvdId cvdId, bool needCheck);

        void MarkCvdNeedLightIntegrityCheck(ISession session, PvdId cvdId, bool needCheck);

        ICriteria ListDbCvds(ISession s, bool includeArchive);

        double GetCvdsAverageByteCount(ISession session);

        bool DriverStoreExists(ISession session);

        /// <summary>
        /// This writes the value that GetStorageGuid returns.
        /// </summary>
        void WriteStorageGuidToDb(ISession session, Guid storageGuid);

        /// <summary>
        /// Change CVD disk usage parameters in the database
        /// </summary>
        /// <param name="session">DB session</param>
        /// <param name="pvdToForce">PVD to be changed</param>
        void ForceCvdInfo(ISession session, Pvd pvdToForce);

        bool BeginOperation(ISession session, ContainerId deviceId);

        void CompleteOperationInProgress(ISession session, ContainerId deviceId);

        /// <summary>
        /// Get status of base image for all cvd ids passed in the list
        /// </summary>
        /// <param name="session">NH session.</param>
        /// <param name="cvdIds">List of Cvd ids</param>
        /// <returns>Key value pair of desktopId and status of assigned parameter</returns>
        IList<BaseImageAssignedInfo> GetBiAssignedStatus(ISession session, IList<PvdId> cvdIds);

        IList<UsmtStoreObject> ListUsmtVersions(ISession session);

        /// <summary>
        /// Add or Update USMT version to the DB with the same id
        /// </summary>
        /// <param name="session"></param>
        /// <param name="newObject"></param>
        void AddOrOverrideUsmtVersion(ISession session, UsmtStoreObject newObject);

        /// <summary>
        /// Update USMT version to the DB with the same id
        /// </summary>
        /// <param name="session"></param>
        /// <param name="newObject"></param>
        void UpdateUsmtVersion(ISession session, UsmtStoreObject newObject);

        /// <summary>
        /// Delete all UsmtVersions from the running server
        /// </summary>
        /// <param name="session"></param>
        int DeleteAllUsmtVersions(ISession session);

        void RemoveGatewayServer(ISession session, int id);

        IList<GatewayServerNode> GetGateways(ISession session, IList<int> serverIds);

        IList<GatewayServerNode> GetGatewayList(ISession session);

        IList<WebReportContainer> GetWebReportContainerListInTypes(ISession session, IList<ReportType> types);

        WebReportContainer GetWebReportContainerByName(ISession session, string reportName, ReportType type);

        WebReportContainer GetWebReportContainerById(ISession session, long id);

        /// <summary>
        /// containerId is a long naming a WebReportContainer, not the ContainerId type used for
        /// devices elsewhere in this interface. GetWebReportInstancesByContainer uses the same
        /// long.
        /// </summary>
        void RemoveWebReportContainer(ISession session, long containerId);

        void AddWebReportContainer(ISession session, WebReportContainer reportContainer);

        void SaveOrUpdateWebReportContainer(ISession session, WebReportContainer reportContainer);

        void UpdateGateway(ISession session, GatewayServerNode node);

        void PauseTask(ISession session, TaskId taskId);

        /// <summary>
        /// Triggeres alarm on or off for the affected cvds
        /// </summary>
        /// <param name="session"></param>
        /// <param name="pvdIds"></param>
        /// <param name="alarmTriggered"></param>
        void TriggerAlarmOnCvds(ISession session, IEnumerable<PvdId> pvdIds, bool alarmTriggered);

        void TurnOnCvdAlarmForOpenAlarms(ISession session);

        /// <summary>
        /// Closes given alarms
        /// </summary>
        /// <param name="session"></param>
        /// <param name="alarmIds"></param>
        void CloseAlarms(ISession session, List<AlarmId> alarmIds);

        /// <summary>
        /// The parameter is named alarmIds but holds Alarm entities. Both CloseAlarms overloads
        /// take List&lt;T&gt;, not IList&lt;T&gt;, so an IList from another call must be copied
        /// into a List first.
        /// </summary>
        void CloseAlarms(ISession session, List<Alarm> alarmIds);

        /// <summary>
        /// Fetch an alarm instance from the database according its CVD identifier.
        /// </summary>
        /// <param name="session">NH session.</param>
        /// <param name="pvdId">The unique identifier of the CVD.</param>
        /// <returns>The alarm instance, null if not found.</returns>
        Alarm GetCvdAlarm(ISession session, PvdId pvdId);

        IList<SubnetBandwidthLimit> GetBandwidthLimits(ISession session);

        /// <summary>
        /// Updates the subnet bandwidth limit table, according to a given list of subnet bandwidth limits.
        /// </summary>
        /// <param name="session">NH session.</param>
        /// <param name="limits">A list of subnet bandwidth limits.</param>
        void UpdateSubnetBandwidthLimits(ISession session, IList<SubnetBandwidthLimit> limits);

        /// <summary>
        /// Get a list of subnet bandwidth allocations for this specific server.
        /// Single instance of each subnet, the sum up of all the assignments between this server and other.
        /// </summary>
        /// <param name="session">NH session.</param>
        /// <param name="serverId">The server id to fetch for.</param>
        /// <returns>List of subnet bandwidth aggregations, null if not found.</returns>
        IList<SubnetBandwidthAllocation> GetBandwidthAllocations(ISession session, int serverId);

        IList<SubnetBandwidthAllocation> GetAllBandwidthAllocations(ISession session);

        Alarm GetAlarm(ISession session, AlarmId alarmId);

        void UpdateCvdUser(ISession session, PvdId cvdId);

        void UpdateSubTransactionInfo(ISession session, long subTransactionId, long totalFileCount, long totalByteCount);

        RvmInstance AddRvmInstance(ISession session, RvmInstance instance);

        RvmRestriction AddRvmRestriction(ISession session, RvmRestriction restriction);

        RvmSourceVm AddRvmSourceVm(ISession session, RvmSourceVm sourceVm);

        /// <summary>
        /// The app layers go in as one full list here. UpdateEntitlement and DuplicateEntitlement
        /// instead take addedAppLayers and removedAppLayers as separate lists.
        /// </summary>
        RvmEntitlement AddRvmEntitlement(ISession session, IList<ActiveDirectoryEntity> adEntities, RvmSourceVm sourceVm, RvmRestriction restriction, Policy policy, BaseImage baseLayer, IList<BaseImage> appLayers, DomainInfo domainInfo, string name, string url, string policyNames, string certTemplate, bool rootCaCerts, bool reuse, long macAddressRangeStart, long macAddressRangeEnd);

        RvmInstance GetInstance(ISession session, Guid instanceGuid);

        RvmInstanceView GetRvmInstanceView(ISession session, Guid rvmInstanceId);

        RvmInstance LockoutInstance(ISession session, Guid instanceGuid, string user);

        /// <summary>
        /// The list is named instancesGuids but holds long values, while LockoutInstance above
        /// takes a single Guid. A caller holding Guids cannot pass them here.
        /// </summary>
        IList<RvmInstance> LockoutInstances(ISession session, IList<long> instancesGuids, string user);

        /// <summary>
        /// Like LockoutInstances, the list is named instancesGuids but holds long values, not
        /// Guids.
        /// </summary>
        IList<RvmInstance> WipeInstances(ISession session, IList<long> instancesGuids, string user);

        RvmInstance ReactivateInstance(ISession session, Guid instanceGuid);

        /// <summary>
        /// The list holds long values despite its name, while ReactivateInstance takes a Guid.
        /// </summary>
        IList<RvmInstance> ReactivateInstances(ISession session, IList<long> instancesGuids);

        RvmEntitlement GetEntitlementForUser(ISession session, string username, Guid sourceVmId);

        RvmEntitlement GetEntitlementForUser(ISession session, long userId, Guid sourceVmId);

        RvmRestrictionSettings GetRvmRestrictionForInstance(ISession session, Guid guidId);

        /// <summary>
        /// ifModifiedSince is nullable, so null can be passed. The overload above takes no such
        /// argument.
        /// </summary>
        RvmRestrictionSettings GetRvmRestrictionForInstance(ISession session, Guid guidId, DateTime? ifModifiedSince);

        /// <summary>
        /// Update instance last synchronization time
        /// </summary>
        /// <param name="session"></param>
        /// <param name="instance"></param>
        void UpdateInstanceLastSync(ISession session, RvmInstance instance);

        /// <summary>
        /// Update instance details
        /// </summary>
        /// <param name="session"></param>
        /// <param name="instance"></param>
        void UpdateInstanceSimple(ISession session, RvmInstance instance);

        void ClientUpdateInstanceStatus(ISession session, Guid id, RvmInstanceStatus rvmInstanceStatus);

        RvmInstance RegisterInstance(ISession session, ActiveDirectoryEntity activeDirectoryEntity, RvmEntitlement entitlement, Guid instanceVmId);

        /// <summary>
        /// Update instance status and other values
        /// </summary>
        /// <param name="session"></param>
        /// <param name="instanceId"></param>
        /// <param name="settings"></param>
        /// <param name="status"></param>
        void UpdateInstance(ISession session, Guid instanceId, RvmRestrictionSettings settings, RvmInstanceStatus status);

        /// <summary>
        /// Update instances that should expire now and return count of how many
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        int UpdateExpiredInstances(ISession session);

        RvmInstance UpdateInstanceDomainJoinBlob(ISession session, Guid instanceId, string blob);

        void DeleteInstance(ISession session, Guid instanceId);

        RvmInstance ArchiveInstance(ISession session, Guid instanceId);

        RvmRestriction UpdateRestriction(ISession session, RvmRestriction restriction);

        /// <summary>
        /// Both overloads return RvmEntitlement entries, one looked up by user name and one by a
        /// long user id.
        /// </summary>
        IList<RvmEntitlement> GetSourceVmsForUser(ISession session, string userName);

        IList<RvmEntitlement> GetSourceVmsForUser(ISession session, long userId);

        IList<RvmEntitlement> GetRvmEntitlements(ISession session, IList<long> ids);

        RvmEntitlement GetRvmEntitlement(ISession session, Guid entitlementId);


        /// <summary>
        /// The added and removed app layers are two separate lists here rather than one full list
        /// as in AddRvmEntitlement.
        /// </summary>
        RvmEntitlement UpdateEntitlement(ISession session, Guid entitlementId, IList<ActiveDirectoryEntity> adEntities,
            RvmSourceVm sourceVm, RvmRestriction restriction, Policy policy, BaseImage baseLayer, IList<BaseImage> addedAppLayers, IList<BaseImage> removedAppLayers,
            DomainInfo domainInfo, string name, string url, string policyNames, string certTemplate, bool rootCaCerts, bool reuse, long macAddressRangeStart, long macAddressRangeEnd);

        void DeleteEntitlements(ISession session, IEnumerable<Guid> entitlementIds);

        void DeleteRestrictions(ISession session, IEnumerable<Guid> restrictionIds);

        RvmEntitlement DuplicateEntitlement(ISession session, RvmEntitlement entitlement, IList<ActiveDirectoryEntity> adEntities, RvmSourceVm sourceVm, RvmRestriction restriction, Policy policy, BaseImage baseLayer,
            IList<BaseImage> addedAppLayers, IList<BaseImage> removedAppLayers,
            DomainInfo domainInfo, string name, string url, string policyNames, string certTemplate, bool rootCaCerts, bool reuse, long macAddressRangeStart, long macAddressRangeEnd);

        RvmSourceVm GetSourceVm(ISession session, Guid sourceVmId);

        RvmSourceVm GetSourceVmByName(ISession session, string sourceVmName, long sourceVmId);

        RvmRestriction GetRvmRestriction(ISession session, Guid restrictionId);

        /// <summary>
        /// Usb Restrictions in the restrictions tables are saved in the following bit format in a binary column.
        /// The first bit is in the 0 index and is the least significant bit in the byte.
        /// The implemanted usb groups are as follows:
        /// index: 1. External Hard Drive, 2, Cameras/Printers, 3. Wireless Drivers 4. Floppy drivers
        /// 5. Humain interface devices 6. Printer devices 7. Storage devices 8. Miscellancelous 9. Smart cards
        /// 10. Unspecified 11. Indivdueal enable/disable keys.
        /// </summary>
        /// <remarks>USB enums by Server code starts from 1</remarks>
        /// <typeparam name="T"></typeparam>
        /// <param name="session"></param>
        /// <param name="restrictionId"></param>
        /// <param name="usbRestrictions"></param>
        void AddUsbRestrictions<T>(ISession session, long restrictionId, IEnumerable<T> usbRestrictions) where T : RvmUsbRestriction;

        IList<T> GetUsbRestrictions<T>(ISession session, long restrictionId) where T : RvmUsbRestriction;

        void UpdateUsbRestrictions<T>(ISession session, long restrictionId, IEnumerable<T> usbRestrictions) where T : RvmUsbRestriction;

        /// <summary>
        /// T selects which RvmUsbRestriction subtype is addressed. fkId is a long, like
        /// restrictionId in the other three generic members.
        /// </summary>
        void DeleteUsbRestrictions<T>(ISession session, long fkId) where T : RvmUsbRestriction;

        RvmSourceVm UpdateSourceVm(ISession session, RvmSourceVm sourceVm);

        void DeleteSourceVm(ISession session, Guid sourceVmId);

        /// <summary>
        /// Count how many entitlements use the restriction specified
        /// </summary>
        /// <param name="session"></param>
        /// <param name="restriction"></param>
        /// <returns></returns>
        int CountRestrictionEntitlements(ISession session, RvmRestriction restriction);

        /// <summary>
        /// Count how many instances use the restriction specified
        /// </summary>
        /// <param name="session"></param>
        /// <param name="restriction"></param>
        /// <returns></returns>
        int CountRestrictionInstances(ISession session, RvmRestriction restriction);

        IList<RvmInstance> GetSourceVmNotExpiredInstances(ISession session, Guid sourceVmId);

        IList<RvmEntitlement> GetSourceVmEntitlements(ISession session, Guid sourceVmId);

        /// <summary>
        /// Should be used as a counter for CEIP
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        long CountActiveDirectoryEntries(ISession session);

        void AddWebReportInstance(ISession session, Report reportInstance);

        IList<Report> GetWebReportInstancesByContainer(ISession session, long containerId);

        IList<Report> GetWebReportInstancesEarlierThan(ISession session, DateTime dateTime);

        Report GetWebReportInstanceByName(ISession session, string reportName, ReportType type);

        IList<WebReportData> GetWebReportDataEarlierThan(ISession session, DateTime dateTime);

        void RunFairShareAlgorithm(ISession session, int serverId);

        void ExecuteNonQuery(ISession session, string sqlQuery);

        void RemoveServerBandwidthAllocations(ISession session, int serverId);

        /// <summary>
        /// Create and store a new Active Directory entity
        /// </summary>
        /// <param name="session"></param>
        /// <param name="activeDirectoryEntities"></param>
        void AddActiveDirectoryEntities(ISession session, IList<ActiveDirectoryEntity> activeDirectoryEntities);

        void UpdateActiveDirectoryUsers(ISession session, IList<ActiveDirectoryEntity> users);

        void UpdateActiveDirectoryGroups(ISession session, IList<ActiveDirectoryEntity> groups);

        /// <summary>
        /// Delete an AD group entry and it's memebership relations
        /// </summary>
        /// <param name="session"></param>
        /// <param name="activeDirectoryGroups"></param>
        void DeleteActiveDirectoryGroups(ISession session, IList<ActiveDirectoryEntity> activeDirectoryGroups);

        void DeleteActiveDirectoryUsers(ISession session, IList<ActiveDirectoryEntity> activeDirectoryUsers);

        /// <summary>
        /// Retrieve all AD Users or Groups based on domain
        /// </summary>
        /// <param name="session"></param>
        /// <param name="domainName"></param>
        /// <param name="isGroup"></param>
        /// <returns></returns>
        IList<ActiveDirectoryEntity> GetAdMembersByDomainName(ISession session, string domainName, bool isGroup);

        IList<ActiveDirectoryEntity> GetGroupsBySid(ISession session, IList<string> groupSids);

        IList<ActiveDirectoryEntity> GetUsersBySid(ISession session, IList<string> userSids);

        /// <summary>
        /// Add membership of users within groups (upodate only adds new ones)
        /// </summary>
        /// <param name="session"></param>
        /// <param name="userMembership"></param>
        void AddUserMembership(ISession session, IDictionary<ActiveDirectoryEntity, IList<ActiveDirectoryEntity>> userMembership);

        /// <summary>
        /// Update users and membership of users within groups
        /// </summary>
        /// <param name="session"></param>
        /// <param name="userMembership"></param>
        void UpdateActiveDirectoryUsersAndMembership(ISession session, IDictionary<ActiveDirectoryEntity, IList<ActiveDirectoryEntity>> userMembership);

        /// <summary>
        /// Update member of a group
        /// </summary>
        /// <param name="session"></param>
        /// <param name="group"></param>
        /// <param name="memberGuids"></param>
        void UpdateGroupMembers(ISession session, ActiveDirectoryEntity group, IEnumerable<Guid> memberGuids);

        ActiveDirectoryEntity GetActiveDirectoryUserBySid(ISession session, string sid);

        ActiveDirectoryEntity GetActiveDirectoryUser(ISession session, Guid guid);

        ActiveDirectoryEntity GetActiveDirectoryUserByUsername(ISession session, string username);

        ActiveDirectoryEntity GetActiveDirectoryGroup(ISession session, string sid);

        ActiveDirectoryEntity GetActiveDirectoryGroup(ISession session, Guid guid);

        /// <summary>
        /// Count how many entitlements use the base image specified
        /// </summary>
        /// <param name="session"></param>
        /// <param name="baseImage"></param>
        /// <returns></returns>
        int CountBiEntitlements(ISession session, BaseImage baseImage);

        /// <summary>
        /// Count how many instances use the base image specified
        /// </summary>
        /// <param name="session"></param>
        /// <param name="baseImage"></param>
        /// <returns></returns>
        int CountBiInstances(ISession session, BaseImage baseImage);

        /// <summary>
        /// Connect a specific instance to a specific pvd
        /// </summary>
        /// <param name="session"></param>
        /// <param name="instanceId"></param>
        /// <param name="pvdId"></param>
        void ConnectInstanceToPvd(ISession session, Guid instanceId, PvdId pvdId);

        /// <summary>
        /// Count how many entitlements use the AD entry specified (user or group)
        /// </summary>
        /// <param name="session"></param>
        /// <param name="entryToDelete"></param>
        /// <returns></returns>
        int CountActiveDirectoryEntitlements(ISession session, ActiveDirectoryEntity entryToDelete);

        /// <summary>
        /// Count how many instances use the AD entry specified (user or group)
        /// </summary>
        /// <param name="session"></param>
        /// <param name="entryToDelete"></param>
        /// <returns></returns>
        int CountActiveDirectoryInstances(ISession session, ActiveDirectoryEntity entryToDelete);

        /// <summary>
        /// Fetch all present membership groups
        /// </summary>
        /// <param name="session"></param>
        /// <param name="sid"></param>
        /// <returns></returns>
        IList<ActiveDirectoryEntity> GetMembershipGroupsBySid(ISession session, string sid);

        /// <summary>
        /// Delete specific membership entries, since group has been expired
        /// </summary>
        /// <param name="session"></param>
        /// <param name="groupDeletedList"></param>
        void DeleteMembershipGroups(ISession session, IDictionary<ActiveDirectoryEntity, IList<ActiveDirectoryEntity>> groupDeletedList);

        RvmRestriction GetRvmRestrictionByName(ISession session, string restrictionName, long restrictionId);

        RvmEntitlement GetRvmEntitlementByName(ISession session, string entitlementName, string oldEntitlementName);

        /// <summary>
        /// Assigns a VMware instance to a container.
        /// </summary>
        /// <param name="session"></param>
        /// <param name="containerId"></param>
        /// <param name="vmId"></param>
        void UpdateContainerVmId(ISession session, ContainerId containerId, Guid vmId);

        void UpdateRestrictionWithoutServerUrl(ISession session, string serverUrl);

        void UpdateMultipleInstances(ISession session, RvmRestrictionSettingsMultipleInstances settings);

        void ChangePolicy(ISession session, Guid policyGuid, IList<Guid> guids);

        IList<RvmInstanceView> GetRvmMultipleInstancesView(ISession session, IList<Guid> instanceGuids);

        IList<RvmInstance> GetUserInstances(ISession session, ActiveDirectoryEntity user);

        IList<RvmInstance> ArchiveInstances(ISession session, IList<long> instancesIds);

        void DeleteInstances(ISession session, IList<long> instancesIds);

        Certificate AddCertificate(ISession session, Certificate certificate);

        IList<Certificate> GetCertificatesByThumbprints(ISession session, IList<string> thumbprints);

        IList<Certificate> GetAllCertificates(ISession session);

        IList<Certificate> GetCertificates(ISession session, IList<long> certificateIds);

        void DeleteCertificates(ISession session, IList<long> certificateIds);

        /// <summary>
        /// sourceVmId is nullable, so null can be passed. The result is keyed by string, with each
        /// key mapping to one list of longs.
        /// </summary>
        IDictionary<string, IList<long>> GetGroupsEntitlements(ISession session, long? sourceVmId);

        string GetRestrictionServerAddress(ISession session);

        IList<AuditEvent> GetSpecificAuditEventsAfterDate(ISession session, PvdId pvdId, DateTime minTime,
                                                          AuditOperationCode auditOperationCode);

        void AddCeipRecord(ISession session, string featureName, long? entity, Dictionary<string, string> info);

        /// <summary>
        /// Clears the various ad/domain information from all the devices of the CVD's
        /// </summary>
        /// <param name="pvdIds"></param>
        void ClearDomainInfo(ISession session, IList<PvdId> pvdIds);

        ICriteria ListCombinedMgmtNodes(ISession session);

        /// <summary>
        /// Returns a list of combined manager nodes. This is a conjunction of composite, active and embedded serer.
        /// </summary>
        /// <param name="session">The NH session.</param>
        /// <returns></returns>
        IList<CombinedMgmtNode> GetAllCombinedMgmtNodes(ISession session);

        MongoServerNode GetPrimaryMongoServerNode(ISession session);

        /// <summary>
        /// Updates the management server db with management statistics info.
        /// </summary>
        /// <param name="serverId">The management server id</param>
        /// <param name="processUpTimeInSeconds">The management  process uptime in seconds</param>
        /// <param name="cpuUsage">The management cpu usage</param>
        /// <param name="ramUsage">The management ram usage</param>
        /// <param name="totalRam">The management total ram</param>
        void UpdateMgmtStatistics(ISession session, int serverId, string serverName, long processUpTimeInSeconds, int cpuUsage, long ramUsage, long totalRam);
        /// <summary>
        /// Returns a list of all mongo server nodes that matches the database version.
        /// </summary>
        /// <param name="session">The NH session.</param>
        /// <returns></returns>
        IList<MongoServerNode> GetAllMongoServerNodes(ISession session);

        ICriteria ListMongoServerNodes(ISession session);

        /// <summary>
        /// Although the name is singular, this returns a list of nodes for the one serverId.
        /// </summary>
        IList<MongoServerNode> GetMongoServerNode(ISession session, int serverId);

        ICriteria ListDbLayerGroups(ISession session);

        ICriteria ListDbLayerGroupsWithBaseLayer(ISession session);

        IList<LayerGroup> GetAllLayerGroups(ISession session);

        IList<LayerGroupWithBaseLayer> GetAllLayerGroupsWithBaseLayer(ISession session);

        LayerGroup GetLayerGroup(ISession session, LayerGroupId layerGroupId);

        /// <summary>
        /// The result is keyed by ContainerId, so an id repeated in the input yields at most one
        /// entry.
        /// </summary>
        IDictionary<ContainerId, string> GetContainerNames(ISession session, IEnumerable<ContainerId> containerIds);

        UserPreferenceEntity GetUserPreferenceParam(ISession session, string sid, string key);

        void SetUserPreferenceParam(ISession session, string sid, string key, string value);

        IList<string> GetMachineNames(ISession session, string pattern);

        /// <summary>
        /// Mark all 'DownlodOnly' type Assignements of layers scheduled to less or equal passed cvdId's Active directory timestamp and mark them obsolete..
        /// </summary>
        /// <param name="session"></param>
        /// <param name="cvdId"></param>
        void SetPeviousDownloadOnlyAssignmentsAsObsolete(ISession session, PvdId cvdId);

        int ClearAbandonedContainerAdGroup(ISession session);
        int ClearDuplicateCvds(ISession session);
    }
}
