/*
 * Implements the admin API operations that bind devices (containers) to CVDs, reject or remove
 * devices, confirm restores, force uploads and schedule base-image and app-layer assignment. Most
 * methods load entities through storage.RunQuery or storage.RunUpdate, run validate checks that
 * each take a ServerEventMajorCode for their failure report, then hand off to cvdStore,
 * devicesStore, managementStorageOperations or taskCreator. Layer assignment runs in three steps:
 * an update session creates a tracking task named after the resolved base image, a build step
 * outside any session computes the valid CVDs and layers, and a final session enqueues a
 * work-queue task and records that valid set on the tracking task. DeviceProvisioning chains
 * these: it suspends the devices, creates new CVDs for them, assigns layers to those CVDs and
 * restores device mode in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.MessageQueue;
using Ralsalia.Server.Common.Stores;
using Ralsalia.Server.Common.Utils;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules {
    public partial class AdminApiLogic : IAdminApiLogic {
        
        /// <summary>
        /// Loads the target CVD, checks it exists, obtains its certificate bundle and hands
        /// everything to cvdStore, which produces the returned task. SetOfflineDomainJoinFlag runs
        /// before the store call and is given the same domainInfo instance that the store then
        /// receives.
        /// </summary>
        public Ralsalia.Common.SerializedObjects.Task AssignContainerToAnExistingCvd(Ralsalia.Common.SerializedObjects.ContainerId containerId, Ralsalia.Common.SerializedObjects.PvdId cvdId, Ralsalia.Common.SerializedObjects.ImageIdentifier biIdentifier, System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.ImageIdentifier> addedLayerIds, System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.ImageIdentifier> removedLayerIds, bool isReference, Ralsalia.Common.SerializedObjects.DomainInfo domainInfo, bool uOnly) {
            // The query takes a list of ids, so a one-element list is built and the result is a
            // list from which only the first entry is used.
            System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.Pvd> pvds = this.storage.RunQuery(delegate (NHibernate.ISession s) {
                        return this.managementStorageOperations.GetCvdsWithContainersAndVolumes(s, new System.Collections.Generic.List<Ralsalia.Common.SerializedObjects.PvdId>() {
                                    cvdId});});
            // This check has to come before pvds[0] is read; with an empty result that index would
            // otherwise throw instead of producing the ServerEventMajorCode report.
            this.validate.ValidateFirstCvdExistsAndNotNull(cvdId, pvds, (Ralsalia.Common.Events.ServerEventMajorCode)20008);
            // The bundle comes from the loaded CVD rather than from the caller, and it is passed
            // on to the store call at the end.
            Ralsalia.Common.SerializedObjects.CertificateBundle bundle = this.GetCertificatesBundle(pvds[0], (Ralsalia.Common.Events.ServerEventMajorCode)20008);
            this.SetOfflineDomainJoinFlag(domainInfo, pvds[0].OSVersion);
            return this.cvdStore.AssignContainerToAnExistingCvd(containerId, cvdId, biIdentifier, addedLayerIds, removedLayerIds, isReference, domainInfo, uOnly, bundle, false);
        }
        
        /// <summary>
        /// Same load, check and bundle sequence as AssignContainerToAnExistingCvd, with one extra
        /// guard against provisioning in progress; the rebase itself and the returned task come
        /// from cvdStore.BiLessRebase, which gets no base image identifier.
        /// </summary>
        public Ralsalia.Common.SerializedObjects.Task BiLessRebase(Ralsalia.Common.SerializedObjects.ContainerId containerId, Ralsalia.Common.SerializedObjects.PvdId pvdId, Ralsalia.Common.SerializedObjects.DomainInfo domainInfo) {
            System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.Pvd> pvds = this.storage.RunQuery(delegate (NHibernate.ISession s) {
                        return this.managementStorageOperations.GetCvdsWithContainersAndVolumes(s, new System.Collections.Generic.List<Ralsalia.Common.SerializedObjects.PvdId>() {
                                    pvdId});});
            this.validate.ValidateFirstCvdExistsAndNotNull(pvdId, pvds, (Ralsalia.Common.Events.ServerEventMajorCode)20134);
            // Receives the whole list together with its count, so the check is not tied to the
            // single CVD that was requested.
            this.validate.ValidateCvdDoesNotHaveProvisioningInProgress(pvds, pvds.Count, (Ralsalia.Common.Events.ServerEventMajorCode)20134);
            Ralsalia.Common.SerializedObjects.CertificateBundle bundle = this.GetCertificatesBundle(pvds[0], (Ralsalia.Common.Events.ServerEventMajorCode)20134);
            this.SetOfflineDomainJoinFlag(domainInfo, pvds[0].OSVersion);
            return this.cvdStore.BiLessRebase(containerId, pvdId, domainInfo, bundle);
        }
        
        /// <summary>
        /// Creates new CVDs for the given containers with ActionFlags.None, where
        /// DeviceProvisioning uses ActionFlags.Provisioning. When AppLayersRequireBaseLayer is
        /// false, a base image identifier equal to PvdInfo.InvalidImageIdentifier reaches the store
        /// as null; when it is true, the identifier is passed unchanged.
        /// </summary>
        public System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.CvdDevicePair> AssignContainerToNewCvd(System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.ContainerId> containerIds, Ralsalia.Common.SerializedObjects.PolicyIdentifier policyIdentifier, Ralsalia.Common.SerializedObjects.ImageIdentifier biIdentifier, System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.ImageIdentifier> layers, int volumeId, bool isReference) {
            if (!this.AppLayersRequireBaseLayer()) {
                biIdentifier = this.ConvertInvalidIdentifier(biIdentifier);
            }
            return this.cvdStore.AssignContainersToNewCvds(containerIds, policyIdentifier, biIdentifier, layers, volumeId, isReference, Ralsalia.Common.SerializedObjects.ActionFlags.None, (Ralsalia.Common.Events.ServerEventMajorCode)20008);
        }
        
        /// <summary>
        /// Maps only the InvalidImageIdentifier value to null, compared with the == operator; every
        /// other value, null included, is returned as it came in.
        /// </summary>
        private Ralsalia.Common.SerializedObjects.ImageIdentifier ConvertInvalidIdentifier(Ralsalia.Common.SerializedObjects.ImageIdentifier imageIdentifier) {
            if ((imageIdentifier == Ralsalia.Common.SerializedObjects.PvdInfo.InvalidImageIdentifier)) {
                return null;
            }
            return imageIdentifier;
        }
        
        /// <summary>
        /// Runs in one update session: it loads the requested containers, checks they exist and
        /// keeps only those still pending. Each kept container is flagged Rejected and stamped with
        /// the UTC time, and a RemoveDevice message is queued to its server when it is connected.
        /// Ids that were filtered out are reported through ThrowOnFailDevices after the kept
        /// containers have already been changed in the session.
        /// </summary>
        public void RejectContainers(System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.ContainerId> containersIds) {
            this.storage.RunUpdate(delegate (NHibernate.ISession s) {
                        System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.Container> containers = this.commonStorageOperations.GetContainers(s, containersIds);
                        this.validate.ValidateContainerExists(containersIds, containers, (Ralsalia.Common.Events.ServerEventMajorCode)10013);
                        // The validator gets the requested count and returns the filtered list.
                        // That list replaces containers, so the loop below touches only pending
                        // devices.
                        containers = this.validate.ValidateDevicesIsPending(containers, containersIds.Count, (Ralsalia.Common.Events.ServerEventMajorCode)10013);
                        foreach (var container in containers) {
                            container.Rejected = true;
                            container.OperationTime = System.DateTime.UtcNow;
                            logger.DebugFormat("Adding reject request to server Queue: device {0}", container.ContainerId);
                            // ServerID.Value is read only inside this branch; a container with no
                            // server connection is only logged and gets no queued message.
                            if (DeviceUtils.IsConnectedToServer(container)) {
                                this.messageQueue.EnqueueMessage(MessageType.RemoveDevice, container.ServerID.Value, container.ContainerId.ToString());
                            }
                            else {
                                logger.DebugFormat("RejectDevice trying to reject a device with null server ID - state: {0}", container.Attributes);
                            } 
                        } 
                        // Requested ids with no matching entry in the filtered list count as
                        // failures. For example, a request for A, B and C where only A and C are
                        // pending yields B.
                        var failedIds = ObjectSelector.SelectFailedContainers(containersIds, containers);
                        ThrowOnFailDevices(failedIds, (Ralsalia.Common.Events.ServerEventMajorCode)10013);});
        }
        
        /// <summary>
        /// Confirms a pending device's restore onto its current CVD inside one update session. The
        /// CVD must match the reference flag, the device must be pending and no Scan, RevertCvdTask
        /// or BiLessRebaseTask may be running on the CVD. Drives are then checked against the CVD's
        /// machine inventory and two compatibility passes run, and only after that does
        /// devicesStore.ConfirmRestore apply the change.
        /// </summary>
        public void ConfirmRestore(Ralsalia.Common.SerializedObjects.ContainerId containerId, bool systemOnly, bool reference) {
            this.storage.RunUpdate(delegate (NHibernate.ISession s) {
                        var container = this.managementStorageOperations.GetContainerWithCvdAndVolumeAndObjects(s, containerId);
                        var cvd = container.Pvd;
                        this.validate.ValidateCvdOfType(cvd, reference, (Ralsalia.Common.Events.ServerEventMajorCode)20013);
                        this.validate.ValidateDeviceIsPending(container, (Ralsalia.Common.Events.ServerEventMajorCode)20013);
                        this.validate.CvdDoesNotHaveTasksInProgress(s, cvd, new System.Collections.Generic.List<WorkTasks>() {
                                    WorkTasks.Scan,
                                    WorkTasks.RevertCvdTask,
                                    WorkTasks.BiLessRebaseTask}.ToArray(), (Ralsalia.Common.Events.ServerEventMajorCode)20013);
                        var devCharacteristics = container.Characteristics;
                        // Passing null as the second argument asks for the inventory of the CVD
                        // itself; ValidateDrives then compares it with the characteristics the
                        // device reported.
                        var machineInventory = this.GetCvdMachineInventory(cvd, null, (Ralsalia.Common.Events.ServerEventMajorCode)20013);
                        ValidateDrives(container, machineInventory, devCharacteristics);
                        // This bundle lookup passes major code 20134, while the other checks in
                        // this method use 20013.
                        Ralsalia.Common.SerializedObjects.CertificateBundle bundle = this.GetCertificatesBundle(cvd, (Ralsalia.Common.Events.ServerEventMajorCode)20134);
                        // The first verifier's ValidationProblems feed the second pass, so
                        // problems found earlier are carried into the combined result.
                        var assignmentValidationStatus = this.verifier.ValidateRestore(cvd.PvdId, containerId);
                        var assignmentResult = this.assignmentCompatibilityVerifier.ValidateRestore(cvd, container, null, systemOnly, bundle, false, assignmentValidationStatus.ValidationProblems);
                        // An invalid result blocks the restore only if at least one problem has
                        // Blocking set. Non-blocking problems are tolerated and the restore still
                        // goes ahead.
                        if (!assignmentResult.IsValid()) {
                            var blocking = assignmentResult.ValidationProblems.Any(delegate (ValidationProblem problem) {
                                        return problem.Blocking;});
                            if (blocking) {
                                throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(cvd.PvdId, (Ralsalia.Common.Events.ServerEventMajorCode)20013, (Ralsalia.Common.Events.ServerEventMinorCode)20079, new string[] {
                                                cvd.PvdId.ToString()}));
                            } 
                        } 
                        this.devicesStore.ConfirmRestore(container, systemOnly);});
        }
        
        /// <summary>
        /// Forces an upload for a device's CVD and returns the container that
        /// managementStorageOperations.ForceUpload produces. The container is read first and
        /// checked for CVD type, then the verifier is consulted through VerifyAction, the current
        /// layer is archived and recording tasks on the CVD are cancelled. These steps run in
        /// separate sessions, so the cancellation is its own unit before the force upload runs.
        /// </summary>
        public Ralsalia.Common.SerializedObjects.Container ForceUpload(Ralsalia.Common.SerializedObjects.ContainerId containerId, bool reference) {
            Ralsalia.Common.SerializedObjects.Container container = this.storage.RunQuery(delegate (NHibernate.ISession s) {
                        return this.managementStorageOperations.GetContainerWithCvdAndVolume(s, containerId);});
            Ralsalia.Common.SerializedObjects.Pvd cvd = container.Pvd;
            this.validate.ValidateCvdOfType(cvd, reference, (Ralsalia.Common.Events.ServerEventMajorCode)20083);
            // The verifier call is wrapped in a delegate and handed to VerifyAction together with
            // the major and minor codes, rather than being called directly here.
            this.assignmentCompatibilityVerifier.VerifyAction(delegate  {
                        return this.verifier.ValidateForceUpload(cvd.PvdId, containerId).AssignmentCompatibilityValidationResult;}, (Ralsalia.Common.Events.ServerEventMajorCode)20083, (Ralsalia.Common.Events.ServerEventMinorCode)20079);
            TryArchiveCurrentLayer(cvd, (Ralsalia.Common.Events.ServerEventMajorCode)20083);
            // Only this one CVD is passed to the cancellation, wrapped in a single-element list.
            this.storage.RunUpdate(delegate (NHibernate.ISession s) {
                        this.cvdStore.CancelRecordingTasks(s, new System.Collections.Generic.List<Ralsalia.Common.SerializedObjects.Pvd>() {
                                    cvd});});
            return this.storage.RunUpdate(delegate (NHibernate.ISession s) {
                        return this.managementStorageOperations.ForceUpload(s, containerId);});
        }
        
        /// <summary>
        /// Mirrors RejectContainers, but it keeps only containers already rejected. Those are
        /// marked pending server action and their removal is triggered in the same session, and
        /// requested ids that were filtered out are then reported through ThrowOnFailDevices.
        /// </summary>
        public void RemoveContainers(System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.ContainerId> containersIds) {
            this.storage.RunUpdate(delegate (NHibernate.ISession s) {
                        System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.Container> containers = this.commonStorageOperations.GetContainers(s, containersIds);
                        this.validate.ValidateContainerExists(containersIds, containers, (Ralsalia.Common.Events.ServerEventMajorCode)10013);
                        containers = this.validate.ValidateDevicesIsRejected(containers, containersIds.Count, (Ralsalia.Common.Events.ServerEventMajorCode)10013);
                        this.commonStorageOperations.MarkContainersAsPendingServerAction(s, containers);
                        this.TriggerDeviceRemoval(s, containers);
                        var failedIds = ObjectSelector.SelectFailedContainers(containersIds, containers);
                        ThrowOnFailDevices(failedIds, (Ralsalia.Common.Events.ServerEventMajorCode)10013);});
        }
        
        /// <summary>
        /// Schedules assignment of one base image to several CVDs. The tracking task is created in
        /// its own session, and only if biIdentifier resolves to a stored base image.
        /// </summary>
        public Ralsalia.Common.SerializedObjects.Task AssignBi(System.Collections.Generic.IDictionary<Ralsalia.Common.SerializedObjects.PvdId, Ralsalia.Common.SerializedObjects.DomainInfo> assignBiPairs, System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.PvdId> initialBlockedIds, Ralsalia.Common.SerializedObjects.ImageIdentifier biIdentifier, AssignBiFlags assignFlags) {
            Ralsalia.Common.SerializedObjects.Task task = null;
            this.storage.RunUpdate(delegate (NHibernate.ISession s) {
                        Ralsalia.Common.SerializedObjects.BaseImage baseImage = this.commonStorageOperations.GetBaseImageByBiIdentifier(s, biIdentifier, false);
                        if ((baseImage != null)) {
                            task = this.taskMonitor.CreateAssignBiTask(GetTaskName(baseImage, assignFlags));
                        } 
            });
            // These three lists start empty and are handed to AssignSingleBaseImage; the final
            // session reads them to enqueue the work and update the task.
            System.Collections.Generic.IList<AssignmentData> validAssignmentDataList = new System.Collections.Generic.List<AssignmentData>(); 
            System.Collections.Generic.List<Ralsalia.Common.SerializedObjects.Pvd> validCvds = new System.Collections.Generic.List<Ralsalia.Common.SerializedObjects.Pvd>(); 
            System.Collections.Generic.List<Ralsalia.Common.SerializedObjects.BaseImage> validBaseImages = new System.Collections.Generic.List<Ralsalia.Common.SerializedObjects.BaseImage>();
            this.AssignSingleBaseImage(task, assignFlags, assignBiPairs, biIdentifier, initialBlockedIds, validAssignmentDataList, validCvds, validBaseImages);
            return this.storage.RunUpdate(delegate (NHibernate.ISession s) {
                        Ralsalia.Server.Common.Stores.AssignBiType assignBiType = GetAssignBiType(assignFlags);
                        long workQueueTaskId = this.taskCreator.AssignBi(task.TaskId, validAssignmentDataList, assignBiType, assignFlags);
                        logger.TraceFormat("Adding an assign-BI work queue task, id={0}", workQueueTaskId);
                        // The base image goes onto the task only when the valid list holds exactly
                        // one entry. With two entries, for example, null is passed.
                        this.taskMonitor.UpdateAssignBiTask(validCvds, ((validBaseImages.Count == 1) ? validBaseImages[0] : null), task.TaskId);
                        return task;});
        }
        
        /// <summary>
        /// Schedules adding and removing app layers on CVDs without changing their base image, so
        /// BuildAssignLayersData gets null for both the layer group and the base image.
        /// </summary>
        public Ralsalia.Common.SerializedObjects.Task UpdateAppLayers(System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.CvdIdDomainInfoPair> cvdPairs, System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.PvdId> initialBlockedIds, System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.ImageIdentifier> addedLayerIdentifiers, System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.ImageIdentifier> removedLayerIdentifiers, AssignBiFlags assignFlags) {
            Ralsalia.Common.SerializedObjects.Task task = null;
            this.storage.RunUpdate(delegate (NHibernate.ISession s) {
                        // The task is named after the first added layer or, when none were added,
                        // after the first removed one. For example, added empty and removed [R1]
                        // names it after R1; if both lists are empty, FirstOrDefault gives null
                        // and no task is created.
                        Ralsalia.Common.SerializedObjects.ImageIdentifier imageIdentifier = ((addedLayerIdentifiers != null) 
                                    && (addedLayerIdentifiers.Count > 0)) ? addedLayerIdentifiers.First() : removedLayerIdentifiers.FirstOrDefault();
                        if (imageIdentifier != null) {
                            Ralsalia.Common.SerializedObjects.BaseImage baseImage = this.commonStorageOperations.GetBaseImageByBiIdentifier(s, imageIdentifier, false);
                            if ((baseImage != null)) {
                                task = this.taskMonitor.CreateAssignBiTask(GetTaskName(baseImage, assignFlags));
                            }
                        } 
            });
            logger.DebugFormat("AssignLayers: {0} CVD(s), added layers: {1}, removed layers: {2}, Flags: {3}", cvdPairs.Count, AdminApi.ToStringForArr(addedLayerIdentifiers), AdminApi.ToStringForArr(removedLayerIdentifiers), assignFlags); 
            System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.Pvd> validCvds;
            Ralsalia.Common.SerializedObjects.LayerGroup validLayerGroup;
            Ralsalia.Common.SerializedObjects.BaseImage validBaseImage;
            System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.BaseImage> validAddedLayers;
            System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.BaseImage> validRemovedLayers;
            AssignmentDataV2 assignmentData = this.BuildAssignLayersData(task, assignFlags, cvdPairs, null, null, addedLayerIdentifiers, removedLayerIdentifiers, initialBlockedIds, out validCvds, out validLayerGroup, out validBaseImage, out validAddedLayers, out validRemovedLayers);
            // Enqueues the work via AssignLayers, not AssignBi, and records the valid CVDs with
            // the added and removed layers on the tracking task.
            return this.storage.RunUpdate(delegate (NHibernate.ISession s) {
                        Ralsalia.Server.Common.Stores.AssignBiType assignBiType = GetAssignBiType(assignFlags);
                        long workQueueTaskId = this.taskCreator.AssignLayers(task.TaskId, assignmentData, assignBiType, assignFlags);
                        logger.TraceFormat("Adding an assign-BIV2 work queue task, id={0}", workQueueTaskId);
                        this.taskMonitor.UpdateAssignBiTask(validCvds, validAddedLayers, validRemovedLayers, task.TaskId);
                        return task;});
        }
        
        /// <summary>
        /// Forwards to the overload below with no layer group.
        /// </summary>
        public Ralsalia.Common.SerializedObjects.Task AssignBaseAndAppLayers(System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.CvdIdDomainInfoPair> cvdPairs, System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.PvdId> blocked, Ralsalia.Common.SerializedObjects.ImageIdentifier biIdentifier, System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.ImageIdentifier> addedLayerIdentifiers, System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.ImageIdentifier> removedLayerIdentifiers, AssignBiFlags assignFlags) {
            return this.AssignBaseAndAppLayers(cvdPairs, blocked, null, biIdentifier, addedLayerIdentifiers, removedLayerIdentifiers, assignFlags);
        }
        
        /// <summary>
        /// When a layer group is given, its contents fill the gaps the caller left open. Its base
        /// layer is used only if biIdentifier is null. Its app layers become the added list when
        /// the caller gave none; otherwise they are appended to the caller's list and duplicates
        /// are dropped. The delegate assigns to the captured biIdentifier and
        /// addedLayerIdentifiers, so the log line, BuildAssignLayersData and the task name all see
        /// the resolved values.
        /// </summary>
        public Ralsalia.Common.SerializedObjects.Task AssignBaseAndAppLayers(System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.CvdIdDomainInfoPair> cvdPairs, System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.PvdId> blocked, Ralsalia.Common.SerializedObjects.LayerGroupId layerGroupId, Ralsalia.Common.SerializedObjects.ImageIdentifier biIdentifier, System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.ImageIdentifier> addedLayerIdentifiers, System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.ImageIdentifier> removedLayerIdentifiers, AssignBiFlags assignFlags) {
            Ralsalia.Common.SerializedObjects.Task task = null;
            Ralsalia.Common.SerializedObjects.LayerGroup layerGroup = null;
            this.storage.RunUpdate(delegate (NHibernate.ISession s) {
                        if ((layerGroupId != null)) {
                            layerGroup = this.commonStorageOperations.GetLayerGroup(s, layerGroupId);
                            if (((layerGroup.BaseLayer != null) 
                                        && (biIdentifier == null))) {
                                biIdentifier = layerGroup.BaseLayer.GetImageIdentifier();
                            } 
                            if (((addedLayerIdentifiers == null) 
                                        || addedLayerIdentifiers.IsEmpty())) {
                                addedLayerIdentifiers = layerGroup.AppLayers.Select(delegate (Ralsalia.Common.SerializedObjects.BaseImage appLayer) {
                                    return appLayer.GetImageIdentifier();}).ToList();
                            }
                            else {
                                // Example: caller list [L1, L2] with group app layers [L2, L3]
                                // becomes [L1, L2, L3] once Distinct runs.
                                addedLayerIdentifiers.AddAll(layerGroup.AppLayers.Select(delegate (Ralsalia.Common.SerializedObjects.BaseImage appLayer) {
                                                return appLayer.GetImageIdentifier();}).ToList());
                                addedLayerIdentifiers = addedLayerIdentifiers.Distinct().ToList();
                            } 
                        } 
                        // The base image is looked up after any group fallback has run, so a
                        // group's base layer can supply the task name.
                        Ralsalia.Common.SerializedObjects.BaseImage baseImage = this.commonStorageOperations.GetBaseImageByBiIdentifier(s, biIdentifier, false);
                        if ((baseImage != null)) {
                            task = this.taskMonitor.CreateAssignBiTask(GetTaskName(baseImage, assignFlags));
                        } 
            });
            logger.DebugFormat("AssignBaseAndLayers: {0} CVD(s), set layer group: {1}, baseImage: {2}, added layers: {3}, removed layers: {4}, Flags: {5}", cvdPairs.Count, layerGroupId, biIdentifier, AdminApi.ToStringForArr(addedLayerIdentifiers), AdminApi.ToStringForArr(removedLayerIdentifiers), assignFlags); 
            System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.Pvd> validCvds;
            Ralsalia.Common.SerializedObjects.LayerGroup validLayerGroup;
            Ralsalia.Common.SerializedObjects.BaseImage validBaseImage;
            System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.BaseImage> validAddedLayers;
            System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.BaseImage> validRemovedLayers;
            AssignmentDataV2 assignmentData = this.BuildAssignLayersData(task, assignFlags, cvdPairs, layerGroupId, biIdentifier, addedLayerIdentifiers, removedLayerIdentifiers, blocked, out validCvds, out validLayerGroup, out validBaseImage, out validAddedLayers, out validRemovedLayers); 
            return this.storage.RunUpdate(delegate (NHibernate.ISession s) {
                        Ralsalia.Server.Common.Stores.AssignBiType assignBiType = GetAssignBiType(assignFlags);
                        long workQueueTaskId = this.taskCreator.AssignLayers(task.TaskId, assignmentData, assignBiType, assignFlags);
                        logger.TraceFormat("Adding an assign-BIV2 work queue task, id={0}", workQueueTaskId);
                        // This overload of UpdateAssignBiTask also records the resolved layer
                        // group and base image.
                        this.taskMonitor.UpdateAssignBiTask(validCvds, validLayerGroup, validBaseImage, validAddedLayers, validRemovedLayers, task.TaskId);
                        return task;});
        }
        
        /// <summary>
        /// Forwards with an empty app-layer list.
        /// </summary>
        public Ralsalia.Common.SerializedObjects.Task DeviceProvisioning(System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.ContainerId> ids, System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.ContainerId> blocked, Ralsalia.Common.SerializedObjects.ImageIdentifier biIdentifier, Ralsalia.Common.SerializedObjects.PolicyIdentifier policyIdentifier, Ralsalia.Common.SerializedObjects.DomainInfo domainInfo, int volumeId, bool downloadOnly = false) {
            return this.DeviceProvisioning(ids, blocked, biIdentifier, new List<Ralsalia.Common.SerializedObjects.ImageIdentifier>(), policyIdentifier, domainInfo, volumeId, downloadOnly);
        }
        
        /// <summary>
        /// Forwards with no layer group.
        /// </summary>
        public Ralsalia.Common.SerializedObjects.Task DeviceProvisioning(System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.ContainerId> ids, System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.ContainerId> blocked, Ralsalia.Common.SerializedObjects.ImageIdentifier biIdentifier, System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.ImageIdentifier> appLayers, Ralsalia.Common.SerializedObjects.PolicyIdentifier policyIdentifier, Ralsalia.Common.SerializedObjects.DomainInfo domainInfo, int volumeId, bool downloadOnly = false) {
            return this.DeviceProvisioning(ids, blocked, null, biIdentifier, appLayers, policyIdentifier, domainInfo, volumeId, downloadOnly);
        }
        
        /// <summary>
        /// Suspends the devices, creates new non-reference CVDs for them with no base image or
        /// layers under ActionFlags.Provisioning, then assigns the requested base and app layers to
        /// those new CVDs. Each pair gets the same domainInfo, with KeepDomainInfo false and
        /// Provisioning true, and no CVDs are blocked and no layers removed. The finally block
        /// restores the modes that SuspendDevices returned, whether the assignment returns or
        /// throws.
        /// </summary>
        public Ralsalia.Common.SerializedObjects.Task DeviceProvisioning(System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.ContainerId> ids, System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.ContainerId> blocked, Ralsalia.Common.SerializedObjects.LayerGroupId layerGroupId, Ralsalia.Common.SerializedObjects.ImageIdentifier biIdentifier, System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.ImageIdentifier> layers, Ralsalia.Common.SerializedObjects.PolicyIdentifier policyIdentifier, Ralsalia.Common.SerializedObjects.DomainInfo domainInfo, int volumeId, bool downloadOnly = false) {
            IDeviceOperations deviceOperations = serverCommonEnvironment.GetDeviceOperations();
            var suspendedDevices = deviceOperations.SuspendDevices(ids);
            try {
                var assignedCvdPairs = cvdStore.AssignContainersToNewCvds(ids, policyIdentifier, null, null, volumeId, false /* isReference */, Ralsalia.Common.SerializedObjects.ActionFlags.Provisioning, (ServerEventMajorCode)20008);
                // Only the CVD side of each returned pair is needed to build the assignment pairs.
                var assignedCvds = assignedCvdPairs.Select(cvdDevicePair => cvdDevicePair.CvdId).ToList();
                var assignFlags = new AssignBiFlags { KeepDomainInfo = false, Provisioning = true, DownloadOnly = downloadOnly };
                var assignmentPairs = assignedCvds.Select(c => new CvdIdDomainInfoPair { DomainInfo = domainInfo, PvdId = c }).ToList();
                return this.AssignBaseAndAppLayers(assignmentPairs, new List<PvdId>(), layerGroupId, biIdentifier, layers, new List<ImageIdentifier>(), assignFlags);
            } finally {
                deviceOperations.RestoreDevicesMode(suspendedDevices);
            }
        }
    }
}
