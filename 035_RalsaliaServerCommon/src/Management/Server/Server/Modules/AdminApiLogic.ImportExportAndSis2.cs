namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.ServiceModel;
    using System.ServiceModel.Security;
    using Ralsalia.Common;
    using Ralsalia.Common.ConfigEnvironments;
    using Ralsalia.Common.Events;
    using Ralsalia.Common.FileSystem;
    using Ralsalia.Common.Filter;
    using Ralsalia.Common.Logger;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Common.Win32Interop;
    using Ralsalia.Management.Common;
    using Ralsalia.Server.Common.Database;
    using Ralsalia.Server.Common.Entities;
    using Ralsalia.Server.Common.FileSystem;
    using Ralsalia.Server.Common.Logging;
    using Ralsalia.Server.Common.Management.Server.Server.Security.Authentication;
    using Ralsalia.Server.Common.MessageQueue;
    using Ralsalia.Server.Common.MongoServices;
    using Ralsalia.Server.Common.Stores;
    using Ralsalia.Server.Common.Volumes;
    using EventSeverity = Ralsalia.Common.Events.EventSeverity;
    using MajorCode = Ralsalia.Common.Events.ServerEventMajorCode;
    using MinorCode = Ralsalia.Common.Events.ServerEventMinorCode;

    /// <summary>
    ///     Contains the logic concrete handler definition
    /// </summary>
    public partial class AdminApiLogic : IAdminApiLogic
    {
        /// <summary>
        ///     Adds to the system the new base images that are stored in the given volume.
        /// </summary>
        /// <param name="sourceVolume"> The given volume. </param>
        /// <returns> A list of all the operation's generated events. </returns>
        public List<EventId> AddLayersFromImportedVolume(Volume sourceVolume)
        {
            IFileSystem dedupFileSystem = ManagementEnvironment.GetVolumeMounter().MountDedupFileSystem(sourceVolume);
            var importedLayers = new List<ImageIdentifier>();
            var generatedEvents = new List<EventId>();
            //There may be more than one layers parent that have the same ID in the app catalog. The second (and above) is added with id plus offset.
            var idToIdIncludingOffsetStoreMap = new Dictionary<int, int>();
            // All layers are read once, before the loop. Layers imported in this loop are not in
            // the list that ValidateLayerImport checks against.
            List<BaseImageWithCvdCount> allBaseImages = GetAllLayers();
            IEnumerable<FileEntryInfo> appLayerFileList = GetLayerFileListFromExportedVolume(dedupFileSystem);
            foreach (FileEntryInfo appLayerFile in appLayerFileList)
            {
                // Each file is handled on its own, so a failing layer is reported as an event and
                // the remaining files are still imported.
                try
                {
                    ExtendedBaseImageInfo appLayer = GetLayerInfo(dedupFileSystem, appLayerFile);
                    BaseImage importedLayer = GetImportedLayer(sourceVolume, idToIdIncludingOffsetStoreMap, appLayer);
                    ValidateLayerImport(importedLayer, allBaseImages);
                    AddImportedLayer(appLayer, dedupFileSystem, importedLayers, importedLayer);
                    auditEventGenerator.AuditImportLayer(importedLayer);
                }
                catch (FaultException<ManagementServerFaultCode> ex)
                {
                    // For minor code 20200 the event is reported without the exception object, so
                    // no exception is attached. Every other fault code passes the exception along.
                    if (ex.Detail.MinorCode == ServerEventMinorCode.IMPORT_LAYER_FAILED_ALREADY_EXIST)
                        generatedEvents.Add(eventLogger.ReportAndLogEvent(EventSeverity.Detailed,
                                                                          ex.Detail.MajorCode,
                                                                          ex.Detail.MinorCode,
                                                                          ex.Detail.Parameters));
                    else
                        generatedEvents.Add(eventLogger.ReportAndLogEvent(EventSeverity.Detailed,
                                                                          ex.Detail.MajorCode,
                                                                          ex.Detail.MinorCode,
                                                                          ex,
                                                                          ex.Detail.Parameters));
                }
                catch (Exception ex)
                {
                    generatedEvents.Add(eventLogger.ReportAndLogEvent(EventSeverity.Detailed,
                                                                      ServerEventMajorCode.IMPORT_VOLUME_FAILED,
                                                                      ServerEventMinorCode.IMPORT_LAYER_FAILED_UNKOWN_EXCEPTION,
                                                                      ex,
                                                                      sourceVolume.ToString()));
                }
            }

            //Mark the volume as imported
            storage.RunUpdate(session =>
                commonStorageOperations.SetVolumeUserState(session, sourceVolume.Id, VolumeUserState.Imported));

            // Only failure events are returned. Successful imports are recorded through the audit
            // generator.
            return generatedEvents;
        }

        /// <summary>
        ///     Adds to the system the new CVDs that are stored in the given volume.
        /// </summary>
        /// <param name="volume"> The given volume. </param>
        /// <param name="uploadPolicyId"> The instance of the upload policy. </param>
        /// <returns> A list of all the operation's generated events. </returns>
        public List<EventId> AddCvdsFromImportedVolume(Volume volume, PolicyIdentifier uploadPolicyId)
        {
            IFileSystem dedupFileSystem = ManagementEnvironment.GetVolumeMounter().MountDedupFileSystem(volume);
            var assignedCvdContainersIds = new List<ContainerId>();
            var cvdContainersWithoutStatusFileIds = new List<ContainerId>();
            var containersFileNames = new List<ContainerId>();
            var managementCvdInfos = new List<CvdDevicePair>();
            var generatedEvents = new List<EventId>();

            foreach (FileEntryInfo file in GetPvdFileListFromExportedVolume(dedupFileSystem))
            {
                try
                {
                    ManagementCvdInfo managementCvdInfo = GetCvdInfo(dedupFileSystem, file);
                    // GetContainer fills the two id lists for files it skips. Those lists are
                    // turned into events by HandleFailedImports after the loop.
                    Container container = GetContainer(managementCvdInfo, assignedCvdContainersIds,
                                                       cvdContainersWithoutStatusFileIds);
                    // A skipped file produces no event here. Its id, if any, was recorded in one
                    // of the lists passed above.
                    if (container == null)
                        continue;

                    containersFileNames.Add(container.ContainerId);
                    managementCvdInfos.Add(ImportManagementCvdInfo(dedupFileSystem, container, managementCvdInfo, volume, uploadPolicyId));
                }
                catch (Exception ex)
                {
                    generatedEvents.Add(eventLogger.ReportAndLogEvent(EventSeverity.Detailed,
                                                                      ServerEventMajorCode.IMPORT_VOLUME_FAILED,
                                                                      ServerEventMinorCode.IMPORT_CVD_FAILED_UNKOWN_EXCEPTION, ex,
                                                                      file.Name));
                }
            }

            // A single audit covers all CVDs imported from the volume, and it runs even when the
            // list is empty.
            auditEventGenerator.AuditImportCvd(managementCvdInfos, containersFileNames, uploadPolicyId);

            //Mark the volume as imported
            storage.RunUpdate(session => commonStorageOperations.SetVolumeUserState(session, volume.Id, VolumeUserState.Imported));

            generatedEvents.AddRange(
                HandleFailedImports(
                    assignedCvdContainersIds
                    , cvdContainersWithoutStatusFileIds));

            return generatedEvents;
        }

        /// <summary>
        ///     Exports the contents of the given volume.
        /// </summary>
        /// <param name="volumeId"> The ID of the volume to be exported </param>
        public void ExportVolume(int volumeId)
        {
            // The export runs while the volume is still mounted. If it throws, the volume is not
            // unmounted.
            this.storage.RunQueries(session => this.ExportVolume(volumeId, session));
            this.volumeStore.UnmountVolumes(ManagementEnvironment.GetVolumeMounter(), new List <int> () {volumeId});
        }

        public void GetProbHandlerResult(ContainerId deviceId)
        {
            IList <Container> containerList = new List<Container>();
            // The container is read in one transaction and the message is sent in a second. The
            // closure shares the same list between them.
            storage.RunUpdate(s1 =>
            {
                containerList.Add(this.commonStorageOperations.GetContainer(s1, deviceId));
            });

            storage.RunUpdate(s =>
            {
                this.taskCreator.SendContainerMessage(
                    containerList,
                    MessageType.GetProbHandlerNetworkMeasures);
            });
        }

        /// <summary>
        ///     Imports the given volume.
        /// </summary>
        /// <param name="volumeName"> The given volume name. </param>
        /// <param name="volumePath"> The given volume path. </param>
        /// <param name="volumeDesciption"> The given volume description. </param>
        /// <param name="uploadPolicyId"> With this policy will be imported the given CVDs. </param>
        /// <returns> A list of all the operation's generated events. </returns>
        public List<EventId> ImportVolume(string volumeName, string volumePath, string volumeDesciption, PolicyIdentifier uploadPolicyId)
        {
            try
            {
                AddVolume(volumeName, volumePath, volumeDesciption, ManagementEnvironment.GetVolumeMounter(),
                          ManagementEnvironment.GetVolumeTableSerializer(), new VolumeIdSerializer(), false);
            }
            catch (FaultException<ManagementServerFaultCode> ex)
            {
                //If the volume already exists, we want to be able to import its content
                if (ex.Detail.MinorCode != ServerEventMinorCode.VOLUME_ALREADY_EXISTS)
                    throw;
            }

            // The volume is looked up by name, so this works both when AddVolume just created it
            // and when it already existed (minor code 20081).
            Volume volume = storage.RunQuery(s => managementStorageOperations.GetVolumeByName(s, volumeName));
            // The volume is set to Ready before importing. Each import method sets it to Imported
            // when it ends, even if every item failed.
            SetVolumeUserState(new List<int>{volume.Id}, VolumeUserState.Ready);

            var cvdImportGeneratedEvents = new List<EventId>();

            // CVDs are imported only when an upload policy is given. Layers are always imported,
            // after the CVDs.
            if (uploadPolicyId != null)
                cvdImportGeneratedEvents.AddRange(AddCvdsFromImportedVolume(volume, uploadPolicyId));

            cvdImportGeneratedEvents.AddRange(AddLayersFromImportedVolume(volume));

            return cvdImportGeneratedEvents;
        }

        /// <summary>
        ///     Clones the specified layers from all the clients with assigned CVD to a new 
        ///     available layer on the given volume.
        /// </summary>
        /// <param name="volumeId"> The given volume where the new layer will be stored.</param>
        /// <param name="layers"> The given layers to clone.</param>
        /// <returns> The cloning task info instance.</returns>
        public TaskInfo CloneLayers(int volumeId, IList<ImageIdentifier> layers)
        {
            Volume volume = validate.ValidateVolumeExists(volumeId, ServerEventMajorCode.CLONE_BI_FAILED);

            // The task is created before the clone starts, so the work is tracked under it. The
            // call returns the task without waiting for the clone to finish.
            Task task = taskMonitor.CreateCloneBaseImageTask(layers, volume.Id);
            taskCreator.CloneBi(layers, task, volume);
            return Translate.ToTaskInfo(task);
        }

        /// <summary>
        ///     Exports all the system's settings.
        /// </summary>
        /// <param name="ip"> The given client ip. </param>
        /// <param name="port"> The given client port. </param>
        /// <returns> The import task info. </returns>
        public TaskInfo ExportSystemSettings(string ip, int port)
        {
            Task task = taskMonitor.CreateExportSystemSettingsTask(ip, port);
            taskCreator.TrackSettingsExport(ip, port, task);
            return Translate.ToTaskInfo(task);
        }

        /// <summary>
        ///     Imports all the system's settings.
        /// </summary>
        /// <param name="ip"> The given client ip. </param>
        /// <param name="port"> The given client port. </param>
        /// <returns> The import task info. </returns>
        public TaskInfo ImportSystemSettings(string ip, int port)
        {
            Task task = taskMonitor.CreateImportSystemSettingsTask(ip, port);
            taskCreator.TrackSettingsImport(ip, port, task);
            return Translate.ToTaskInfo(task);
        }

        /// <summary>
        /// Gets basic information about Base Images - their identifier and number of CVDs they are 
        /// assigned to.
        /// </summary>
        /// <param name="cvdIds">Identifies CVDs by their identifiers.</param>
        public IList<BaseImageAssignedInfo> GetBiAssignedStatus(IList<PvdId> cvdIds)
        {
            return storage.RunQuery(s => commonStorageOperations.GetBiAssignedStatus(s, cvdIds));
        }

        /// <summary>
        ///     Gets the status for CVDs for all app layers
        /// </summary>
        /// <param name="cvdIds">Identifies  CVDs by their Ids.</param> 
        public IList<BaseImageInfo> GetAppLayersWithAssignStatusForCvds(IList<PvdId> cvdIds)
        {
            IList<BaseImageWithCvdCount> bics = null;
            IList<BaseImageAssignedInfo> bisWithCount = null;
            // Both queries run in one session, so the layer list and the assignment counts come
            // from the same reads.
            storage.RunQueries(s =>
                                    {
                                        bics = commonStorageOperations.GetAllAppLayersForCvds(s, cvdIds);
                                        bisWithCount = commonStorageOperations.GetBiAssignedStatus(s, cvdIds);
                                    });

            // ToDictionary throws if the status query returns the same layer identifier twice.
            IDictionary<ImageIdentifier, int> biAssignedStatus = bisWithCount.ToDictionary(bic => bic.BiIdentifier,
                                                                                          bic =>
                                                                                          bic.
                                                                                              NumOfAssignedOrPendingCvds);
            IList<BaseImageInfo> appLayers = Translate.ToBiInfoList(bics);

            foreach (BaseImageInfo bic in appLayers)
            {
                ImageIdentifier biId = bic.BiIdentifier;
                int assignedCvdNum = biAssignedStatus.ContainsKey(biId) ? biAssignedStatus[biId] : 0;
                // This is a flag, not a count: 1 only when every given CVD has the layer assigned
                // or pending. For example, a layer on 2 of 3 CVDs gets 0 and one on all 3 gets 1.
                // With an empty cvdIds list, every returned layer gets 1, because a missing entry
                // counts as 0.
                bic.NumOfLocalAssignedCvdsField = assignedCvdNum == cvdIds.Count ? 1 : 0;
            }

            return appLayers;
        }

        /// <summary>
        ///     Calculate the assign status for collection
        /// </summary>
        /// <param name="collectionIds">Identifies  CVDs by their Ids.</param> 
        public IList<BaseImageInfo> GetAppLayersWithAssignStatusForCollections(IList<CollectionId> collectionIds)
        {
            IList<BaseImageWithCvdCount> bics = null;
            IList<BaseImageAssignedInfo> bisWithCount = null;
            long totalCvdNum = 0;
            storage.RunQueries(s =>
                               {
                                   IList<Pvd> cvdList =
                                       collectionStorageOperations.GetCollectionCvds(s, collectionIds);
                                   IList<PvdId> cvdIds = cvdList.Select(x => x.PvdId).ToList();
                                   totalCvdNum = cvdIds.Count;
                                   bics = commonStorageOperations.GetAllAppLayersForCvds(s, cvdIds);
                                   bisWithCount = commonStorageOperations.GetBiAssignedStatus(s, cvdIds);
                               });

            IDictionary<ImageIdentifier, int> biAssignedStatus = bisWithCount.ToDictionary(bic => bic.BiIdentifier,
                                                                                bic =>
                                                                                bic.NumOfAssignedOrPendingCvds);
            IList<BaseImageInfo> appLayers = Translate.ToBiInfoList(bics);

            foreach (BaseImageInfo bic in appLayers)
            {
                ImageIdentifier biId = bic.BiIdentifier;
                int assignedCvdNum = biAssignedStatus.ContainsKey(biId) ? biAssignedStatus[biId] : 0;
                // Same all-or-nothing flag as the CVD variant, but the total is the number of CVDs
                // in the given collections. A layer reaches 1 only when its assigned-or-pending
                // count equals that total.
                bic.NumOfLocalAssignedCvdsField = assignedCvdNum == totalCvdNum ? 1 : 0;
            }

            return appLayers;
        }

        /// <summary>
        ///     Gets the next portion of layer groups.
        /// </summary>
        /// <param name="pageProperties"> The requested portion properties. </param>
        /// <returns> The requested portion. </returns>
        public IQueryPage<LayerGroupWithBaseLayer> NextLayerGroups(PageProperties pageProperties)
        {
            return storage.RunQuery(s => pagingStorageOperations.NextLayerGroupsWithBaseLayer(s, pageProperties));
        }

        /// <summary>
        ///     Parse the input file's content and return it as a collection of LayerGroups.
        /// </summary>
        /// <param name="content"> The content of a CSV file containing layerGroups data.</param>
        public IList<LayerGroup> GetLayerGroup(byte[] content)
        {
            try
            {
                var layerGroupsLists = LayerGroupParser.Parse(content);

                IList<LayerGroup> layerGroups = new List<LayerGroup>();
                for (int i = 0; i < layerGroupsLists.Count; i++)
                {
                    IList<string> layerGroupsList = layerGroupsLists[i];

                    // Each row has the group name in field 0, the description in field 1, and the
                    // layer names in the remaining fields. The first layer must be a base layer.
                    string name = layerGroupsList[0];
                    string description = layerGroupsList[1];

                    IList<string> baseImageNames = layerGroupsList.Skip(2).ToList();
                    // A row with no layer names, or an empty first name, is rejected with the
                    // group name as the parameter.
                    if (baseImageNames.Count == 0 || String.IsNullOrEmpty(baseImageNames[0]))
                    {
                        throw new FaultException<ManagementServerFaultCode>(
                            new ManagementServerFaultCode(MajorCode.IMPORT_LAYER_GROUPS,
                                                          MinorCode.INVALID_CONFIG_FILE_WRONG_COLUMN_NUMBER,
                                                          name));
                    }

                    IList<BaseImage> baseImages = GetBaseImages(baseImageNames);

                    BaseImage baseImage = baseImages[0];
                    if (baseImage.LayerType != LayerType.Base)
                    {
                        throw new FaultException<ManagementServerFaultCode>(
                            new ManagementServerFaultCode(MajorCode.IMPORT_LAYER_GROUPS,
                                                          MinorCode.FIRST_LAYER_NOT_BASE_LAYER_FOR_LAYERGROUP,
                                                          name));
                    }

                    var layerGroup = new LayerGroup
                        {
                            Name = name,
                            Layers = baseImages,
                            Description = description
                        };

                    layerGroups.Add(layerGroup);
                }

                // Group-level validation runs only after every row has been parsed, so it sees the
                // whole set.
                ValidateLayerGroups(layerGroups, MajorCode.IMPORT_LAYER_GROUPS);
                return layerGroups;
            }
            catch (FaultException<ManagementServerFaultCode> ex)
            {
                // Faults raised above are logged and rethrown unchanged, keeping their own codes.
                eventLogger.ReportAndLogEvent(EventSeverity.Detailed, ex.Detail.MajorCode, ex.Detail.MinorCode
                                              , ex.Detail.Exception as Exception, ex.Detail.Parameters);
                throw;
            }
            catch (Exception e)
            {
                // Any other error, including a malformed row, is logged with its exception. The
                // caller receives only the generic parsing fault, without details.
                eventLogger.ReportAndLogEvent(EventSeverity.Detailed,
                                              MajorCode.IMPORT_LAYER_GROUPS,
                                              MinorCode.INVALID_CONFIG_FILE, e);
                throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(
                                                                        MajorCode.IMPORT_LAYER_GROUPS,
                                                                        MinorCode.INVALID_CONFIG_FILE));
            }
        }


        /// <summary>
        ///     Gets the number of CVDs, from the ones that were passed to the method, that are
        ///     in use by an operation (i.e., if an update layer was applied and no download
        ///     was initiated in the last 10 minutes, it is no longer considered to be in use).
        /// </summary>
        /// <param name="cvdIds"> The CVDs to check. </param>
        /// <returns>
        ///     The number of CVDs, from the ones that were passed to the method, that are
        ///     considered to have update ongoing.
        /// </returns>
        public int GetNumberOfCvdsWithOngoingAssignmentsCount(IList<PvdId> cvdIds)
        {
            return storage.RunQuery(session => managementStorageOperations.GetCvdsWithOngoingAssignmentsCount(session, cvdIds));
        }

        /// <summary>
        ///     Gets a user preference parameter
        /// </summary>
        /// <param name="key"> Param key. </param>
        /// <returns> Param value. </returns>
        public string GetUserPreferenceParam(string key)
        {
            // Preferences are stored per calling Windows identity, so each user reads only their
            // own value for a key.
            return storage.RunQuery(session =>
                managementStorageOperations.GetUserPreferenceParam(session, authenticator.GetWinIdentityUser(ServiceSecurityContext.Current), key));
        }

        /// <summary>
        ///     Gets the number of CVDs, from the ones that were passed to the method, that are
        ///     in use by an operation (i.e., if an update layer was applied and no download
        ///     was initiated in the last 10 minutes, it is no longer considered to be in use).
        ///     Additionally, get the total CVDs which were associated with the tasks
        ///     Additionally, check if any of tasks has live assignments
        /// </summary>
        /// <param name="taskIds"> The tasks to check. </param>
        /// <returns>
        ///     The number of CVDs, from the ones that were passed to the method, that are
        ///     considered to have update ongoing, total CVDs with assignment and the
        ///     flag that indicats if task has live assignments.
        /// </returns>
        public ApplyLayersTaskData GetNumberOfCvdsWithOngoingAssignmentsCount(IList<TaskId> taskIds)
        {
            var taskData = new ApplyLayersTaskData();

            // All four values are read in one session. TotalCvdCount is taken from the AllCvds
            // list read there.
            storage.RunUpdate(session =>
            {
                taskData.TotalOngoingCount =
                    managementStorageOperations.GetCvdsWithOngoingAssignmentsCount(session, taskIds);
                taskData.AllCvds = managementStorageOperations.GetCvdsAssociatedToTasks(session, taskIds);
                taskData.HaveLiveAssignments = managementStorageOperations.TasksHaveLiveAssignments(session, taskIds);
                taskData.TotalCvdCount = taskData.AllCvds.Count;
            });

            return taskData;
        }

        /// <summary>
        /// Saves a user preference parameter
        /// </summary>
        /// <param name="key">Param key</param>
        /// <param name="value">Param value</param>
        public void SetUserPreferenceParam(string key, string value)
        {
            storage.RunUpdate(session =>
                                  {
                                      // Keyed by the caller's Windows identity, like
                                      // GetUserPreferenceParam.
                                      managementStorageOperations.SetUserPreferenceParam(session, authenticator.GetWinIdentityUser(ServiceSecurityContext.Current), key, value);
                                  });
        }

        public string ManagementHighAvailabilityWarningMessage()
        {
            // The warning is on unless the setting is turned off. A null result means no warning.
            if (!ConfigEnvironment.GetConfigBool("shouldShowManagementHighAvailabilityWarning",true))
            {
                logger.Debug("Not showing Management HA warning message since configuration is turned off");
                return null;
            }

            // Only the first page of nodes is read.
            IList<CombinedMgmtNode> allNodes =
                NextMongoServerNodes(new PageProperties {PageIndex = 0}).Elements;
            int numberOfNodes = allNodes.Count;
            int numberOfDownNodes = allNodes.Count(x => x.Status != CombinedMgmtNodeStatus.Up);

            logger.DebugFormat("Total mongo nodes: {0}", numberOfNodes);
            logger.DebugFormat("Total down mongo nodes: {0}", numberOfDownNodes);

            // Down nodes are checked before the count. For example, 3 nodes with 1 not Online give
            // the HA message, 1 Online node gives the not-enough message, and 2 Online nodes give
            // null.
            if (numberOfDownNodes > 0)
            {
                // Management HA message
                return ManagementStrings.ManagementHighAvailabilityMessage();
            }

            if (numberOfNodes < 2)
            {
                // Not enough management servers configured
                return ManagementStrings.NotEnoughManagementServersMessage();
            }

            return null;
        }

        /// <summary>
        /// Moves Sis2's data volume to a new volume. Note that if it already is in the volume it will still attempt a move.
        /// </summary>
        /// <param name="serverId"> The server id to change. </param>
        /// <param name="newVolume"> The new volume to move to. </param>
        public void MoveSis2Data(int serverId, string newVolume)
        {
            ServerNode server = storage.RunQuery(session =>
                commonStorageOperations.GetServerNodeById(session, serverId));
            
            IMongoConfigurer mongoConfigurer = ManagementEnvironment.CreateMongoConfigurer();
            // Arbiter nodes are ignored when choosing the node whose path is compared and checked.
            MongoServerNode mongoServerNode =
                storage.RunQuery(session => commonStorageOperations.GetMongoServerNode(session, serverId))
                       .FirstOrDefault(x => !MongoConfigurer.IsArbiter(x));

            // An unchanged path returns before any validation and leaves the database untouched. A
            // null node or a null stored path counts as different, so validation then runs and
            // rejects the missing node.
            if (!NewPathIsDifferentFromOldPath(newVolume, mongoServerNode))
            {
                logger.TraceFormat("Mongo path has not changed.");
                return;
            }

            ValidateMoveSis2AndCreateMongoDir(serverId, newVolume, mongoConfigurer, server, mongoServerNode);

            // The database stores the volume joined with "MongoDB". This matches the directory
            // created during validation and the suffix stripped in NewPathIsDifferentFromOldPath.
            ChangeMongoLocationInDatabase(serverId, Path.Combine(newVolume, "MongoDB"));
        }

        private void ValidateMoveSis2AndCreateMongoDir(int serverId, string newVolume, IMongoConfigurer mongoConfigurer, ServerNode server, MongoServerNode mongoServerNode)
        {
            // The replica-set check runs first, so a move that would leave no active node fails
            // before any path or disk access.
            ValidateAtLeastOneOtherMongoIsActive(serverId, mongoConfigurer, mongoServerNode);

            validate.ValidateTargetPathIsRoot(newVolume);
            validate.VolumePathHasNoNonAsciiChars(newVolume, ServerEventMajorCode.MOVE_MONGO_VOLUME_FAILED);

            // Format checks run on the path as given. Checks that touch the disk use the UNC form
            // when the target server is remote, so they reach that server's volume.
            string newVolumePathForValidation = MakePathUncIfRemoteServer(server.Server, newVolume);
            //Validate the path, including the user has access to it.
            validate.ValidatePathIsDir(newVolumePathForValidation, ServerEventMajorCode.MOVE_MONGO_VOLUME_FAILED, true);

            ValidateVolumeAccess(newVolumePathForValidation);
            ValidateVolumeSize(newVolumePathForValidation, mongoConfigurer);
            // The data directory is created here, during validation and before the database record
            // changes. A later failure therefore leaves the directory in place.
            CreateDataDirAndValidateVolumeAccess(Path.Combine(newVolumePathForValidation, "MongoDB"), mongoConfigurer);
        }

        private static bool NewPathIsDifferentFromOldPath(string newVolume, MongoServerNode mongoServerNode)
        {
            if (mongoServerNode == null
                || mongoServerNode.VolumePath == null)
            {
                return true;
            }
            
            string oldPath = mongoServerNode.VolumePath;
            // The stored path carries the "\MongoDB" suffix added when moving, so it is stripped
            // before comparing. For example, "E:\Data\MongoDB" compares as "E:\Data". The
            // comparison is ordinal and case-sensitive.
            if (mongoServerNode.VolumePath.EndsWith(@"\MongoDB"))
            {
                int index = mongoServerNode.VolumePath.LastIndexOf(@"\MongoDB",
                                                                   StringComparison.Ordinal);
                oldPath = index > -1 ? mongoServerNode.VolumePath.Substring(0, index) : mongoServerNode.VolumePath;
            }
            return !oldPath.Equals(newVolume);
        }

        private void ValidateAtLeastOneOtherMongoIsActive(int serverId, IMongoConfigurer mongoConfigurer, MongoServerNode mongoServerNode)
        {
            // HandleStrangeCaseWithoutMongo always throws, so the replica-set check below never
            // receives a null node.
            if (mongoServerNode == null)
            {
                HandleStrangeCaseWithoutMongo(serverId);
            }

            if (!mongoConfigurer.AtLeastOneMongoRemainsActiveAfterDisablingMongoNode(mongoServerNode))
            {
                throw new FaultException<ManagementServerFaultCode>(
                    new ManagementServerFaultCode(MajorCode.MOVE_MONGO_VOLUME_FAILED, MinorCode.NO_OTHER_MONGO_SERVER_AVIALABLE_FOR_REPLICATION,
                                                  serverId.ToString(), mongoServerNode.HostName, mongoServerNode.Id.ToString()));
            }
        }

        private void ChangeMongoLocationInDatabase(int serverId, string volumePath)
        {
            storage.RunUpdate(session =>
                                  {
                                      IList<MongoServerNode> mongoServerNodes =
                                          commonStorageOperations.GetMongoServerNode(session, serverId)
                                                                 .Where(x => !MongoConfigurer.IsArbiter(x)).ToList();
                                      // The throw stops execution here, so First() is reached only
                                      // with at least one node.
                                      if (!mongoServerNodes.Any())
                                      {
                                          HandleStrangeCaseWithoutMongo(serverId);
                                      }
                                      MongoServerNode mongoServerNode = mongoServerNodes.First();
                                      logger.TraceFormat("Setting new path for node: {0}. New path: {1}.",
                                                         mongoServerNode.HostName, volumePath);
                                      mongoServerNode.VolumePath = volumePath;
                                      // Only the database record changes. The node is marked
                                      // NotConfigured together with its new path.
                                      mongoServerNode.MongoReplicasetStatus = MongoReplicaSetStatus.NotConfigured;

                                      session?.Save(mongoServerNode);
                                  });
        }

        private void HandleStrangeCaseWithoutMongo(int serverId)
        {
            throw new FaultException<ManagementServerFaultCode>(
                new ManagementServerFaultCode(MajorCode.MOVE_MONGO_VOLUME_FAILED, MinorCode.VOLUME_NOT_USED_BY_MONGO_SERVICE, serverId.ToString()));
        }


        private void ValidateVolumeSize(string newVolumePathForValidation, IMongoConfigurer configurer)
        {
            DiskFreeSpaceInfo sis2Free = serverCommonEnvironment.Win32.GetDiskFreeSpaceEx(newVolumePathForValidation);

            long estimatedSize = configurer.GetReplicaNodeSize();
            // Worked example with the defaults: an estimated node size of 100 GiB times 1.15 is
            // 115 GiB, plus 1 GiB extra, so at least 116 GiB must be free. When the size estimate
            // is -1, the free space must also reach sis2MinRecommendedDirSize, which defaults to
            // 250 GiB. A missing disk-space reading always fails the check.
            ulong minRecommendedDirSize = (ulong) ConfigEnvironment.GetConfigNumericLong("sis2MinRecommendedDirSize", 268435456000);
            double threshold = 1 + ConfigEnvironment.GetConfigNumericDouble("sis2SizeSafetyThreshold", 0.15);
            // extraSize is a long, so the multiplication by 1024 three times is done in 64-bit
            // arithmetic and does not overflow int for large gigabyte settings.
            long extraSize = ConfigEnvironment.GetConfigNumericInt("Sis2MinDataDirSizeInGb", 1);

            //Minimum size validation
            if (sis2Free == null
                || estimatedSize == -1 && sis2Free.FreeBytesAvailable < minRecommendedDirSize
                || (estimatedSize * threshold) + (extraSize * 1024 * 1024 * 1024) > sis2Free.FreeBytesAvailable)
            {
                throw new FaultException<ManagementServerFaultCode>(
                    new ManagementServerFaultCode(MajorCode.MOVE_MONGO_VOLUME_FAILED, MinorCode.NOT_ENOUGH_DISK_SPACE_ON_TARGET, newVolumePathForValidation));
            }
        }

        private void ValidateVolumeAccess(string volumePath)
        {
            // When sis2IgnorePermissionCheck is set, both this access check and the creation of
            // the data directory are skipped.
            if (ConfigEnvironment.GetConfigBool("sis2IgnorePermissionCheck", false))
            {
                return;
            }

            validate.ValidateVolumeAccess(volumePath, ServerEventMajorCode.MOVE_MONGO_VOLUME_FAILED);
        }

        private void CreateDataDirAndValidateVolumeAccess(string volumePath, IMongoConfigurer mongoConfigurer)
        {
            if (ConfigEnvironment.GetConfigBool("sis2IgnorePermissionCheck", false))
            {
                return;
            }

            try
            {
                mongoConfigurer.CreateMongoDataDirectoryIfRequired(volumePath);
            }
            catch (Exception ex)
            {
                // The original exception is only logged. The caller's fault carries just the code
                // and the path.
                logger.Warn($"Failed to validate permissions for new Mongo location: {volumePath}", ex);
                throw new FaultException<ManagementServerFaultCode>(
                    new ManagementServerFaultCode(MajorCode.MOVE_MONGO_VOLUME_FAILED, MinorCode.VOLUME_ACCESS_FAILED, volumePath));
            }
        }
    }
}
