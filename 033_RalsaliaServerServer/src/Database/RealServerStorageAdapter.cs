/*
 * Implements the server storage adapter by handing a session-taking lambda to Storage.RunQuery for
 * reads or Storage.RunUpdate for writes, each lambda calling one storage-operations method. Most
 * calls go to the common storage operations, while transfer progress, connect status and pending
 * state writes go to the server-specific operations given to the constructor. Storage and the
 * common operations are fetched from the database environment on every access rather than held in
 * fields. The static ToPvdInfo turns a loaded Pvd entity, its archive list and its app layers into
 * the PvdInfo object handed to callers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Environments;
using NHibernate;

namespace Ralsalia.Server.Server.Database
{
    public class RealServerStorageAdapter : IServerStorageAdapter
    {
        /// <summary>
        /// Source of Storage and CommonStorageOperations; both properties re-read it each time, so
        /// a call uses whatever the environment returns at that moment.
        /// </summary>
        private readonly IDatabaseEnvironment databaseEnvironment;

        private IServerStorageOperations ServerStorageOperations { get; set; }
        private IStorage Storage { get { return databaseEnvironment.Storage; } }
        private ICommonStorageOperations CommonStorageOperations { get { return databaseEnvironment.CommonStorageOperations; } }

        public RealServerStorageAdapter(IDatabaseEnvironment databaseEnvironment, IServerStorageOperations serverStorageOperations)
        {
            ServerStorageOperations = serverStorageOperations;
            this.databaseEnvironment = databaseEnvironment;
        }

        /// <summary>
        /// Uses the plain GetContainer lookup, unlike GetContainerWithObjects below, which calls
        /// the variant of that name.
        /// </summary>
        public Container GetDevice(ContainerId containerId)
        {
            return Storage.RunQuery(s => CommonStorageOperations.GetContainer(s, containerId));
        }

        public Container GetContainerWithObjects(ContainerId containerId)
        {
            return Storage.RunQuery(s => CommonStorageOperations.GetContainerWithObjects(s, containerId));
        }

        /// <summary>
        /// Returns the same instance it was given, once RunUpdate has returned.
        /// </summary>
        public Container AddContainer(Container container)
        {
            Storage.RunUpdate(s => CommonStorageOperations.AddContainer(s, container));
            return container;
        }

        public BaseImage GetBaseImage(ImageIdentifier imageIdentifier)
        {
            // Passes false as the third argument, where GetPolicy passes true to its own lookup.
            return Storage.RunQuery(s => CommonStorageOperations.GetBaseImageByBiIdentifier(s, imageIdentifier, false));
        }

        public bool BaseImageExists(ImageIdentifier biIdentifier)
        {
            return Storage.RunQuery(session => CommonStorageOperations.BaseImageExists(session, biIdentifier));
        }

        public Pvd GetCvd(ContainerId deviceId)
        {
            // Looks up by device id and loads the CVD with layers and volume under ReadCommitted;
            // the overload below takes a PvdId and loads only the entity, with no isolation level
            // given.
            return Storage.RunQuery(s => CommonStorageOperations.GetCvdWithLayersAndVolume(s, deviceId), IsolationLevel.ReadCommitted);
        }

        public Pvd GetCvd(PvdId cvdId)
        {
            // Uses NHibernate's session Get with the raw id, which yields null when no row
            // matches.
            return Storage.RunQuery(s => s.Get<Pvd>(cvdId.Id));
        }

        public PvdInfo GetCvdInfo(Pvd cvd, IList<ArchiveInfo> archivedVersions)
        {
            // Only the id of the passed cvd is used; the entity is reloaded in this session.
            // ToPvdInfo runs inside the lambda so that the base image references and both app
            // layer lists are read while the session is still open, all under ReadCommitted.
            var pvdInfo = Storage.RunQuery(session =>
            {
                var fullCvd = session.Get<Pvd>(cvd.PvdId.Id);
                session.Lock(fullCvd, LockMode.None);
                return ToPvdInfo(fullCvd, archivedVersions, CommonStorageOperations.GetCvdActualAppLayers(session, fullCvd.PvdId), CommonStorageOperations.GetCvdPendingAppLayers(session, fullCvd.PvdId));
            }, IsolationLevel.ReadCommitted);
            return pvdInfo;
        }

        public static PvdInfo ToPvdInfo(Pvd pvd, IList<ArchiveInfo> archivedVersions, IEnumerable<BaseImage> actualAppLayers, IEnumerable<BaseImage> pendingAppLayers)
        {
            // A null pvd yields null; a null archivedVersions leaves Archives null, and an empty
            // list gives an empty array. Both app layer sequences must be non-null, because
            // ConvertToImageIdentifiers enumerates them.
            if (pvd == null) return null;

            ArchiveItem[] archives = null;
            if (archivedVersions != null)
            {
                // Keeps the list order: two ArchiveInfo entries give a two-element array whose
                // items carry each entry's ArchiveTime and Version.
                archives = new ArchiveItem[archivedVersions.Count];
                for (int i = 0; i < archivedVersions.Count; i++)
                {
                    ArchiveInfo archivedVersion = archivedVersions[i];
                    archives[i] = new ArchiveItem { creationTime = archivedVersion.ArchiveTime, imageVersion = archivedVersion.Version };
                }
            }

            // Missing base images map to null identifiers and missing timestamps to
            // DateTime.MinValue. UploadNow is true for any UploadCounter above zero, so a counter
            // of 3 gives true and 0 gives false. DomainInfo is XML-deserialized only when it is
            // non-empty. WebAccessUrl does not come from the entity; it is read from the
            // "webAccessUrl" config entry (default empty) and passed through
            // StringUtils.NullifyTrimmedEmptyString.
            return new PvdInfo
            {
                PvdId = pvd.PvdId,
                PolicyIdentifier = pvd.PolicyIdentifier,
                PvdFileCount = pvd.PvdFileCount,
                PvdByteCount = pvd.PvdByteCount,
                PvdEfsByteCount = pvd.PvdEfsByteCount,
                PvdEfsFileCount = pvd.PvdEfsFileCount,
                PendingBaseImageIdentifier = pvd.PendingBaseImage == null ? null : pvd.PendingBaseImage.GetImageIdentifier(),
                ActualBaseImageIdentifier = pvd.ActualBaseImage == null ? null : pvd.ActualBaseImage.GetImageIdentifier(),
                ActualLayers = ConvertToImageIdentifiers(actualAppLayers),
                PendingLayers = ConvertToImageIdentifiers(pendingAppLayers),
                EnforceTimestamp = pvd.EnforceTimestamp.HasValue ? pvd.EnforceTimestamp.Value : DateTime.MinValue,
                LastUploadTime = pvd.LastUploadTime.HasValue ? pvd.LastUploadTime.Value : DateTime.MinValue,
                MachineVersion = pvd.MachineVersion,
                UploadNow = pvd.UploadCounter > 0,
                Name = pvd.Name,
                Archives = archives,
                Reference = pvd.Reference,
                ActionFlags = (long)pvd.ActionFlags,
                DomainInfos = string.IsNullOrEmpty(pvd.DomainInfo) ? null : XmlUtils.XmlDeserializeObjectFromString<DomainInfo>(pvd.DomainInfo),
                WebAccessUrl = StringUtils.NullifyTrimmedEmptyString(ConfigEnvironment.GetConfigString("webAccessUrl", string.Empty)),
                PendingDrivers = pvd.PendingDrivers.HasValue ? pvd.PendingDrivers.Value : DateTime.MinValue,
            };
        }

        private static ImageIdentifier[] ConvertToImageIdentifiers(IEnumerable<BaseImage> appLayers)
        {
            // Keeps the sequence order; an empty sequence gives an empty array.
            return appLayers.Select(x => x.GetImageIdentifier()).ToArray();
        }

        public Volume GetCvdVolume(Pvd cvd)
        {
            return Storage.RunQuery(s => CommonStorageOperations.GetVolume(s, cvd.PvdId));
        }

        public Policy GetPolicy(PolicyIdentifier policyIdentifier)
        {
            return Storage.RunQuery(s => CommonStorageOperations.GetPolicyByIdentifier(s, policyIdentifier, true));
        }

        public bool ShouldFlatteningTaskExecute(PvdId cvdId, long taskId)
        {
            return Storage.RunQuery(session => CommonStorageOperations.ShouldFlatteningTaskExecute(session, cvdId, taskId));
        }

        public int CountFlatteningTasks(PvdId cvdId)
        {
            // Counts the FlattenTask entries linked to this CVD.
            return Storage.RunQuery(session => CommonStorageOperations.CountAssociatedTasksTypes(session, cvdId, WorkTasks.FlattenTask));
        }

        public void UpdateContainerCounter(ContainerId containerId, long totalFileDone, long totalFileCount, long totalByteDone,
                                  long totalByteCount, bool isUpload)
        {
            // Writes through the server-specific operations rather than the common ones.
            Storage.RunUpdate(session => ServerStorageOperations.UpdateTransferProgress(session, containerId, totalFileDone,
                totalFileCount,
                totalByteDone,
                totalByteCount, isUpload));
        }

        public void SetConditionalPendingActivationState(ContainerId containerId)
        {
            // The container is read in one RunQuery and the pending state is then written in a
            // separate RunUpdate through SetPendingState.
            var container = Storage.RunQuery(s => CommonStorageOperations.GetContainerWithObjects(s, containerId));

            bool autoCreateCvd = ConfigEnvironment.GetConfigBool("enableCvdAutoCreation", false);
            // With the config flag "enableCvdAutoCreation" on, or with an RvmInstanceId on the
            // container, the state becomes PendingCvdCreation; otherwise it becomes
            // PendingActivation. When the flag is on, the container is not inspected.
            if (autoCreateCvd || container.RvmInstanceId != null)
            {
                SetPendingState(containerId, PendingState.PendingCvdCreation);
                return;
            }

            SetPendingState(containerId, PendingState.PendingActivation);
        }

        public void UpdateContainerSuspendState(ContainerId containerId, ContainerMode mode)
        {
            Storage.RunUpdate(s => CommonStorageOperations.SetContainerState(s, containerId, mode));            
        }

        public void UpdateContainerExternalState(ContainerId containerId, bool external)
        {
            Storage.RunUpdate(s => CommonStorageOperations.SetContainerExternal(s, containerId, external));
        }

        public Container UpdateContainerState(ContainerId containerId, ContainerState state, int? serverID)
        {            
            // Of all the methods here, only this one passes an extra argument (5) to RunUpdate,
            // and only this update returns a value, the container produced by
            // UpdateDeviceConnectStatus.
            return Storage.RunUpdate(s => ServerStorageOperations.UpdateDeviceConnectStatus(s, containerId, state, serverID), 5);
        }

        public void SetPendingState(ContainerId containerId, PendingState newState)
        {
            Storage.RunUpdate(s => ServerStorageOperations.SetPendingState(s, containerId, newState));
        }

        public ServerNode GetServerNodeById(int serverId)
        {
            return Storage.RunQuery(session => CommonStorageOperations.GetServerNodeById(session, serverId));
        }

        public void SetPendingRestoreToken(PvdId cvdId, string pendingToken)
        {
            Storage.RunUpdate(session => CommonStorageOperations.SetPendingRestoreToken(session, cvdId, pendingToken));
        }

        public void UpdateCvdUsers(PvdId cvdId, UserProfile[] userProfiles)
        {
            Storage.RunUpdate(session => CommonStorageOperations.UpdateCvdUsers(session, cvdId, userProfiles));
        }

        public void MarkCvdAndContainersForRemoval(PvdId pvdId)
        {
            Storage.RunUpdate(session => CommonStorageOperations.MarkCvdAndContainersForRemoval(session, pvdId));
        }

        public void UpdateSubTransactionInfo(long subTransactionId, long totalFileCount, long totalByteCount)
        {
            Storage.RunUpdate(session => CommonStorageOperations.UpdateSubTransactionInfo(session, subTransactionId, totalFileCount, totalByteCount));
        }

    }
}
