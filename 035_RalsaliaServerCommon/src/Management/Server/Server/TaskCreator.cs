using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner;
using Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState;
using Ralsalia.Server.Common.BackRunner.Tasks.v3;
using Ralsalia.Server.Common.Management.Server.BackRunner.v3;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Management.Server.Server.Reports.ProgramList;
using Ralsalia.Server.Common.MessageQueue;
using Ralsalia.Server.Common.Reports;
using Ralsalia.Server.Common.Stores;

namespace Ralsalia.Server.Common.Management.Server.Server
{
    /// <summary>
    /// Puts the administrator's long operations on the work queue as work tasks, each tied to the
    /// user task that shows its progress and to the CVDs it works on, and sends devices their
    /// messages through their servers.
    /// </summary>
    public class TaskCreator : ITaskCreator
    {
        private readonly IServerCommonEnvironment environment;
        private readonly IWorkQueueScheduler workQueueScheduler;

        public TaskCreator(IServerCommonEnvironment environment, IWorkQueueScheduler workQueueScheduler)
        {
            this.environment = environment;
            this.workQueueScheduler = workQueueScheduler;
        }

        public long RemoveCvds(IList<PvdId> pvdIds, Task task)
        {
            return workQueueScheduler.EnqueueTask(new RemoveCvdWorkTask(pvdIds, task.TaskId, environment), pvdIds);
        }

        public long MoveCvd(IList<PvdId> pvdIds, Task task, Volume volume)
        {
            return workQueueScheduler.EnqueueTask(new MoveCvdWorkTask(task.TaskId, environment, volume, pvdIds.ToArray()), pvdIds);
        }

        /// <summary>
        /// Each device gets the message through the server it is connected to; a device no server
        /// holds gets none.
        /// </summary>
        public void SendContainerMessage(IEnumerable<Container> validContainers, MessageType type)
        {
            var enqueuer = environment.CreateMessageEnqueuer();
            foreach (Container container in validContainers.Where(c => c.ServerID.HasValue))
            {
                enqueuer.EnqueueMessage(type, container.ServerID.Value, container.ContainerId.ToString());
            }
        }

        public long AssignBi(TaskId taskId, IEnumerable<AssignmentData> assignmentPairs, AssignBiType assignBiType, AssignBiFlags assignFlags)
        {
            List<AssignmentData> pairs = assignmentPairs.ToList();
            return workQueueScheduler.EnqueueTask(new AssignBiWorkTask(environment, taskId, pairs, assignBiType, assignFlags), pairs.SelectMany(p => p.cvdIds).ToList());
        }
        public long AssignLayers(TaskId taskId, AssignmentDataV2 assignmentData, AssignBiType assignBiType, AssignBiFlags assignFlags)
        {
            return workQueueScheduler.EnqueueTask(new AssignBiV2WorkTask(environment, taskId, assignmentData, assignBiType, assignFlags),
                assignmentData.cvdPairs.Select(p => p.PvdId).ToList());
        }
        /// <summary>
        /// The layer's name is already on its record.
        /// </summary>
        public long CaptureBi(ImageIdentifier biIdentifier, PvdId pvdId, string name, Task task)
        {
            return workQueueScheduler.EnqueueTask(new CaptureBiWorkTask(environment, task.TaskId, biIdentifier, pvdId), new[] { pvdId });
        }
        public long RevertCvd(PvdId pvdId, ExtendedArchiveInfo archiveInfo, Task task, DomainInfo domainInfo, bool systemOnly)
        {
            string data = RevertCvdEnvironment.Serialize(new RevertCvdSerializedState
            {
                CvdId = pvdId, Info = archiveInfo, Id = task.TaskId, CurrentState = TaskState.Starting, SystemOnly = systemOnly, DomainInfo = domainInfo
            });
            var revert = new RevertCvdToSnapshotWorkTask(new TaskEnvironment(null, environment), data) { TaskID = task.TaskId };
            return workQueueScheduler.EnqueueTask(revert, new[] { pvdId });
        }
        public void ArchiveCvd(PvdId pvdId, Task task)
        {
            workQueueScheduler.EnqueueTask(new ArchiveCvdWorkTask(environment, task.TaskId, pvdId), new[] { pvdId });
        }
        public long AssignContainer(PvdId pvdId, ContainerId containerId, Task task, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedLayerIds, IList<ImageIdentifier> removedLayers, DomainInfo info, bool uOnly)
        {
            return workQueueScheduler.EnqueueTask(new AssignDeviceWorkTask(environment, task.TaskId, pvdId, containerId, biIdentifier, addedLayerIds, removedLayers, info, uOnly),
                new[] { pvdId });
        }
        /// <summary>
        /// The CVD already has its layers under the draft rules; the task gives it its own policy
        /// back once they are downloaded.
        /// </summary>
        public void TestBiRulesDraft(BIRulesId biRulesId, PvdId pvdId, PolicyIdentifier originalPolicyIdentifier, Task task)
        {
            workQueueScheduler.EnqueueTask(new TestBiRulesWorkTask(environment, task.TaskId, pvdId, originalPolicyIdentifier), new[] { pvdId });
        }
        public void CloneBi(IList<ImageIdentifier> biId, Task task, Volume volume)
        {
            workQueueScheduler.EnqueueTask(new CloneBiWorkTask(environment, task.TaskId, biId, volume.Id), null);
        }
        public void TrackSettingsExport(string exportToolIp, int exportToolPort, Task task)
        {
            workQueueScheduler.EnqueueTask(new ExportSystemSettingsWorkTask(environment, task.TaskId, exportToolIp, exportToolPort), null);
        }
        public void TrackSettingsImport(string exportToolIp, int exportToolPort, Task task)
        {
            workQueueScheduler.EnqueueTask(new ImportSystemSettingsWorkTask(environment, task.TaskId, exportToolIp, exportToolPort), null);
        }
        public void RemoveVolume(Task task, Volume volume)
        {
            workQueueScheduler.EnqueueTask(new RemoveVolumeWorkTask(environment, task.TaskId, volume.Id), null);
        }
        /// <summary>
        /// The task mounts the volume through the environment it is built with when it runs.
        /// </summary>
        public void ForceRemoveVolume(Task task, IVolumeMounter mounter, Volume volume)
        {
            workQueueScheduler.EnqueueTask(new ForceRemoveVolumeWorkTask(environment, task.TaskId, volume.Id), null);
        }
        public long CreateReferenceCvdFromBi(Task task, ImageIdentifier biIdentifier, PvdId pvdId)
        {
            return workQueueScheduler.EnqueueTask(new CreateCvdFromBiWorkTask(environment, task.TaskId, biIdentifier, pvdId), new[] { pvdId });
        }
        /// <summary>
        /// Driver imports run on the servers, one after the other in queue order.
        /// </summary>
        public long ImportDrivers(Task task, string path, FolderId folderId, bool keepFolderStructure)
        {
            return workQueueScheduler.EnqueueTask(new ImportDriverWorkTask(environment, task.TaskId, path, folderId, keepFolderStructure), 0, null, TaskDispatcherType.ServerTask);
        }
        public void CreateEternalCleaner()
        {
            workQueueScheduler.EnqueueTask(new EternalCleanerWorkTask(environment), null);
        }
        public void CreateBackgroundSisIntegrity()
        {
            workQueueScheduler.EnqueueTask(new SisIntegrityBackgroundWorkTask(environment), null);
        }
        public void CreateDataIntegrityScanTask()
        {
            workQueueScheduler.EnqueueTask(new DataIntegrityScanWorkTask(environment), null);
        }
        public void CreateLightIntegrityScanTask(PvdId cvdId)
        {
            workQueueScheduler.EnqueueTask(new LightDataIntegrityWorkTask(environment, cvdId), new[] { cvdId });
        }
        public long MoveServiceFiles(Volume volume, Task task)
        {
            return workQueueScheduler.EnqueueTask(new MoveServiceFilesWorkTask(environment, task.TaskId, volume.Id), null);
        }
        public long CollectDeviceSysReports(Task task, IList<ContainerId> containerIds, SysreportCollectionInfo sysreportCollectionInfo)
        {
            return workQueueScheduler.EnqueueTask(new CollectSysReportWorkTask(environment, task.TaskId, containerIds, null, sysreportCollectionInfo), null);
        }
        public long CollectServerSysReport(Task task, int serverId, SysreportCollectionInfo sysreportCollectionInfo)
        {
            return workQueueScheduler.EnqueueTask(new CollectSysReportWorkTask(environment, task.TaskId, null, serverId, sysreportCollectionInfo), null);
        }
        public long BiLessRebase(Task task, ContainerId containerId, PvdId targetCvdId, DomainInfo domainInfo)
        {
            var rebase = new BiLessRebaseWorkTask(new TaskEnvironment(null, environment),
                BiLessRebaseEnvironment.CreateTaskData(task.TaskId, containerId, targetCvdId, domainInfo)) { TaskID = task.TaskId };
            return workQueueScheduler.EnqueueTask(rebase, new[] { targetCvdId });
        }
        public long CaptureAppLayer(PvdId pvdId, Task task)
        {
            return workQueueScheduler.EnqueueTask(new CaptureAppLayerWorkTask(environment, task.TaskId, pvdId), new[] { pvdId });
        }
        /// <summary>
        /// The report's kind is carried by its parameters.
        /// </summary>
        public void RunReport(ReportId reportId, ReportType reportType, IRunReportParams reportParams)
        {
            workQueueScheduler.EnqueueTask(new RunReportWorkTask(environment, reportId, reportParams), null);
        }
        public void SyncGatewayLogonMessage()
        {
            workQueueScheduler.EnqueueTask(new SetGatewayLogOnMessageWorkTask(environment), null);
        }
        public long CaptureVirtualDiskAppLayer(Task task, string virtualDiskPath, string appLayerName, int volumeId, string[] licenseKeys)
        {
            return workQueueScheduler.EnqueueTask(new CaptureVirtualDiskAppLayerWorkTask(environment, task.TaskId, virtualDiskPath, appLayerName, volumeId, licenseKeys), null);
        }
    }
}
