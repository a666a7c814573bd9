using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner;
using Ralsalia.Server.Common.BackRunner.Tasks.v3;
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
    /// messages through their servers. An operation whose work task class is not part of this
    /// build throws NotSupportedException naming it.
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

        private static NotSupportedException Missing(WorkTasks type)
        {
            return new NotSupportedException("The " + type + " work task is not part of this build");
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

        public long AssignBi(TaskId taskId, IEnumerable<AssignmentData> assignmentPairs, AssignBiType assignBiType, AssignBiFlags assignFlags) { throw Missing(WorkTasks.AssignBiTask); }
        public long AssignLayers(TaskId taskId, AssignmentDataV2 assignmentData, AssignBiType assignBiType, AssignBiFlags assignFlags) { throw Missing(WorkTasks.AssignBiV2Task); }
        public long CaptureBi(ImageIdentifier biIdentifier, PvdId pvdId, string name, Task task) { throw Missing(WorkTasks.CaptureBiTask); }
        public long RevertCvd(PvdId pvdId, ExtendedArchiveInfo archiveInfo, Task task, DomainInfo domainInfo, bool systemOnly) { throw Missing(WorkTasks.RevertCvdTask); }
        public void ArchiveCvd(PvdId pvdId, Task task)
        {
            workQueueScheduler.EnqueueTask(new ArchiveCvdWorkTask(environment, task.TaskId, pvdId), new[] { pvdId });
        }
        public long AssignContainer(PvdId pvdId, ContainerId containerId, Task task, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedLayerIds, IList<ImageIdentifier> removedLayers, DomainInfo info, bool uOnly) { throw Missing(WorkTasks.AssignDeviceTask); }
        public void TestBiRulesDraft(BIRulesId biRulesId, PvdId pvdId, PolicyIdentifier originalPolicyIdentifier, Task task) { throw Missing(WorkTasks.TestBiRulesTask); }
        public void CloneBi(IList<ImageIdentifier> biId, Task task, Volume volume) { throw Missing(WorkTasks.CloneBiTask); }
        public void TrackSettingsExport(string exportToolIp, int exportToolPort, Task task) { throw Missing(WorkTasks.ExportSystemSettingsTask); }
        public void TrackSettingsImport(string exportToolIp, int exportToolPort, Task task) { throw Missing(WorkTasks.ImportSystemSettingsTask); }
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
        public long CreateReferenceCvdFromBi(Task task, ImageIdentifier biIdentifier, PvdId pvdId) { throw Missing(WorkTasks.CreateCvdFromBiTask); }
        /// <summary>
        /// Driver imports run on the servers, one after the other in queue order.
        /// </summary>
        public long ImportDrivers(Task task, string path, FolderId folderId, bool keepFolderStructure)
        {
            return workQueueScheduler.EnqueueTask(new ImportDriverWorkTask(environment, task.TaskId, path, folderId, keepFolderStructure), 0, null, TaskDispatcherType.ServerTask);
        }
        public void CreateEternalCleaner() { throw Missing(WorkTasks.EternalCleanerTask); }
        public void CreateBackgroundSisIntegrity() { throw Missing(WorkTasks.SisIntegrityBackgroundTask); }
        public void CreateDataIntegrityScanTask()
        {
            workQueueScheduler.EnqueueTask(new DataIntegrityScanWorkTask(environment), null);
        }
        public void CreateLightIntegrityScanTask(PvdId cvdId)
        {
            workQueueScheduler.EnqueueTask(new LightDataIntegrityWorkTask(environment, cvdId), new[] { cvdId });
        }
        public long MoveServiceFiles(Volume volume, Task task) { throw Missing(WorkTasks.MoveServiceFilesTask); }
        public long CollectDeviceSysReports(Task task, IList<ContainerId> containerIds, SysreportCollectionInfo sysreportCollectionInfo) { throw Missing(WorkTasks.CollectSysReportTask); }
        public long CollectServerSysReport(Task task, int serverId, SysreportCollectionInfo sysreportCollectionInfo) { throw Missing(WorkTasks.CollectSysReportTask); }
        public long BiLessRebase(Task task, ContainerId containerId, PvdId targetCvdId, DomainInfo domainInfo) { throw Missing(WorkTasks.BiLessRebaseTask); }
        public long CaptureAppLayer(PvdId pvdId, Task task) { throw Missing(WorkTasks.CaptureAppLayerTask); }
        /// <summary>
        /// The report's kind is carried by its parameters.
        /// </summary>
        public void RunReport(ReportId reportId, ReportType reportType, IRunReportParams reportParams)
        {
            workQueueScheduler.EnqueueTask(new RunReportWorkTask(environment, reportId, reportParams), null);
        }
        public void SyncGatewayLogonMessage() { throw Missing(WorkTasks.SetGatewayLogOnMessage); }
        public long CaptureVirtualDiskAppLayer(Task task, string virtualDiskPath, string appLayerName, int volumeId, string[] licenseKeys) { throw Missing(WorkTasks.CaptureVirtualDiskAppLayer); }
    }
}
