namespace Ralsalia.Server.Common.Management.Server.Server.Modules {
    using System.Collections.Generic;
    using Ralsalia.Common.Events;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Common;
    using Ralsalia.Server.Common.MessageQueue;

    /// <summary>
    /// The admin calls that start a queued task, as RevertCvd does: the task is created, the work
    /// is queued under it, and its work queue id is stored on the task.
    /// </summary>
    public partial class AdminApiLogic : IAdminApiLogic {

        public Task MoveServiceFiles(int volumeId) {
            var volume = validate.ValidateVolumeExists(volumeId, ServerEventMajorCode.MOVE_SERVICE_FILES_FAILED);
            var tasks = storage.RunQuery(s => commonStorageOperations.GetTasks(s, new short[] { (short)WorkTasks.MoveServiceFilesTask }));
            validate.MoveServiceFilesTaskDoesNotExist(tasks, ServerEventMajorCode.MOVE_SERVICE_FILES_FAILED);
            var task = taskMonitor.CreateMoveServiceFilesTask(volume);
            return StoreWorkQueueId(task, taskCreator.MoveServiceFiles(volume, task));
        }

        public Task MoveCvdVolume(IList<PvdId> pvdIds, int volId) {
            var volume = validate.ValidateVolumeExists(volId, ServerEventMajorCode.MOVE_CVD_FAILED);
            var pvds = storage.RunQuery(s => managementStorageOperations.GetCvds(s, pvdIds));
            validate.ValidateCvdsExists(pvdIds, pvds, ServerEventMajorCode.MOVE_CVD_FAILED);
            var task = taskMonitor.CreateMoveCvdTask(pvdIds, volume);
            return StoreWorkQueueId(task, taskCreator.MoveCvd(pvdIds, task, volume));
        }

        public Task CollectSysReports(IList<ContainerId> containerIds, SysreportCollectionInfo sysreportCollectionInfo) {
            var task = taskMonitor.CreateCollectDeviceSysReportsTask(containerIds, sysreportCollectionInfo.SysreportType);
            return StoreWorkQueueId(task, taskCreator.CollectDeviceSysReports(task, containerIds, sysreportCollectionInfo));
        }

        public Task CollectServerSysReport(int serverId, SysreportCollectionInfo sysreportCollectionInfo) {
            var task = taskMonitor.CreateCollectServerSysReportTask(serverId, sysreportCollectionInfo.SysreportType);
            return StoreWorkQueueId(task, taskCreator.CollectServerSysReport(task, serverId, sysreportCollectionInfo));
        }

        public Task ImportDrivers(string path, FolderId folderId, bool structure) {
            var task = taskMonitor.CreateTask(path, TaskName.ImportDrivers);
            return StoreWorkQueueId(task, taskCreator.ImportDrivers(task, path, folderId, structure));
        }

        public IList<Task> RemoveCvds(IList<PvdId> pvdIds) {
            return RemoveCvds(pvdIds, false);
        }

        public IList<Task> RemoveReferenceCvds(IList<PvdId> pvdIds) {
            return RemoveCvds(pvdIds, true);
        }

        /// <summary>
        /// Each CVD of the right type is removed under a task of its own.
        /// </summary>
        private IList<Task> RemoveCvds(IList<PvdId> pvdIds, bool isReference) {
            var cvds = storage.RunQuery(s => managementStorageOperations.GetCvdsWithContainers(s, pvdIds));
            validate.ValidateCvdsExists(pvdIds, cvds, ServerEventMajorCode.REMOVE_CVD_FAILED);
            cvds = validate.ValidateCvdsOfType(cvds, isReference, pvdIds.Count, ServerEventMajorCode.REMOVE_CVD_FAILED);
            var tasks = new List<Task>();
            foreach (var cvd in cvds) {
                var task = taskMonitor.CreateTask(elementNameUtil.CvdDetails(cvd.PvdId, cvd), TaskName.RemoveCvd);
                tasks.Add(StoreWorkQueueId(task, taskCreator.RemoveCvds(new[] { cvd.PvdId }, task)));
            }
            return tasks;
        }

        public Task ArchiveCvd(IList<PvdId> cvdIds) {
            return ArchiveCvds(cvdIds, false);
        }

        public Task ArchiveReferenceCvd(IList<PvdId> cvdIds) {
            return ArchiveCvds(cvdIds, true);
        }

        /// <summary>
        /// One task covers the CVDs of the right type that are not archived yet; each of them is
        /// queued under it.
        /// </summary>
        private Task ArchiveCvds(IList<PvdId> cvdIds, bool isReference) {
            var cvds = storage.RunQuery(s => managementStorageOperations.GetCvdsWithContainers(s, cvdIds));
            validate.ValidateCvdsExists(cvdIds, cvds, ServerEventMajorCode.ARCHIVE_FAILED);
            cvds = validate.ValidateCvdsOfType(cvds, isReference, cvdIds.Count, ServerEventMajorCode.ARCHIVE_FAILED);
            cvds = validate.ValidateCvdsAreNotArchive(cvds, cvdIds.Count, ServerEventMajorCode.ARCHIVE_FAILED);
            var task = taskMonitor.CreateTask(elementNameUtil.CvdListDetails(cvds), TaskName.ArchiveCvd);
            foreach (var cvd in cvds) {
                taskCreator.ArchiveCvd(cvd.PvdId, task);
            }
            return task;
        }

        public IList<Task> RemoveVolumes(IList<int> volumeIds, IVolumeMounter volumeMounter) {
            var tasks = new List<Task>();
            foreach (int id in volumeIds) {
                var volume = validate.ValidateVolumeExists(id, ServerEventMajorCode.REMOVE_VOLUME_FAILED);
                var task = taskMonitor.CreateTask(elementNameUtil.VolumeDetails(id, volume), TaskName.RemoveVolume);
                taskCreator.RemoveVolume(task, volume);
                tasks.Add(task);
            }
            return tasks;
        }

        public Task ForceRemoveVolume(int volumeId, IVolumeMounter volumeMounter) {
            var volume = validate.ValidateVolumeExists(volumeId, ServerEventMajorCode.FORCE_REMOVE_VOLUME_FAILED);
            var task = taskMonitor.CreateForceRemoveVolumeTask(volume);
            taskCreator.ForceRemoveVolume(task, volumeMounter, volume);
            return task;
        }

        /// <summary>
        /// The volumes are marked mounted, and every server is told to mount each of them.
        /// </summary>
        public void MountVolumes(IList<int> volumeIds) {
            foreach (int id in volumeIds) {
                validate.ValidateVolumeExists(id, ServerEventMajorCode.MOUNT_VOLUME_FAILED);
                storage.RunUpdate(s => commonStorageOperations.SetVolumeState(s, id, VolumeState.Mounted));
                SendToAllServers(MessageType.MountVolumes, id.ToString());
            }
        }

        private Task StoreWorkQueueId(Task task, long workQueueId) {
            storage.RunUpdate(session => commonStorageOperations.UpdateTaskWorkQueueId(session, task.TaskId, workQueueId));
            return task;
        }
    }
}
