/*
 * Declares task bookkeeping for the management server: verifying no tasks are in progress on a
 * PVD, creating Task records for each kind of operation, and filling assign-base-image tasks with
 * the PVDs and layers involved. It also recalculates progress and cancels, pauses or resumes tasks
 * in bulk. The Task objects it creates are the ones ITaskCreator's methods take.
 */
using System.Collections.Generic;
using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Server
{
    public interface ITaskMonitor
    {
        void VerifyNoTasksInProgress(PvdId pvdId, ServerEventMajorCode majorCode);

        /// <summary>
        /// Through params, callers may list any number of WorkTasks here, including none; the first
        /// overload takes no list at all.
        /// </summary>
        void VerifyNoTasksInProgress(PvdId pvdId, ServerEventMajorCode majorCode, params WorkTasks[] workTasks);
        
        Task CreateTask(string entity, TaskName name);
        /// <summary>
        /// Each create call has an obsolete counterpart, and CreateAssignBiTask below selects
        /// between the two through its bool argument instead.
        /// </summary>
        Task CreateObsoleteTask(string entity, TaskName name);

        void RecalculateTaskProgressWithoutBlocked(TaskId taskId);

        Task CreateAssignBiTask(bool obsolete, IList<Pvd> pvds, BaseImage baseImage, TaskName name);

        /// <summary>
        /// This overload needs only a TaskName, so an assign-BI task can be created first and
        /// filled in later by an UpdateAssignBiTask overload using its TaskId.
        /// </summary>
        Task CreateAssignBiTask(TaskName name);

        void UpdateAssignBiTask(IList<Pvd> pvds, BaseImage bi, TaskId taskId);

        /// <summary>
        /// The UpdateAssignBiTask overloads grow in what they record. The first takes a single base
        /// image, this one added and removed layers, the next both, and the last adds a LayerGroup
        /// as well.
        /// </summary>
        void UpdateAssignBiTask(IList<Pvd> pvds, IList<BaseImage> addedLayers, IList<BaseImage> removedLayers, TaskId taskId);

        void UpdateAssignBiTask(IList<Pvd> pvds, BaseImage bi, IList<BaseImage> addedLayers, IList<BaseImage> removedLayers,
            TaskId taskId);

        void UpdateAssignBiTask(IList<Pvd> pvds, LayerGroup layerGroup, BaseImage bi, IList<BaseImage> addedLayers, IList<BaseImage> removedLayers,
            TaskId taskId);

        Task CreateObsoleteAssignBiTask(BaseImage baseImage, TaskName name);

        Task CreateObsoleteAssignLayersTask(IList<BaseImage> layers, TaskName name);

        Task CreateEnforceBiTask(IList<PvdId> pvdIds);

        Task CreateRemoveAppTask(IList<PvdId> pvdIds);

        Task CreateMoveCvdTask(IList<PvdId> pvdIds, Volume volume);

        Task CreateReferenceCvdFromBiTask(BaseImage baseImage);

        Task CreateForceRemoveVolumeTask(Volume volume);

        Task CreateCloneBaseImageTask(IList<ImageIdentifier> bis, int volumeId);

        Task CreateExportSystemSettingsTask(string exportToolIp, int exportToolPort);

        Task CreateImportSystemSettingsTask(string exportToolIp, int exportToolPort);

        Task CreateMoveServiceFilesTask(Volume volume);

        Task CreateCollectDeviceSysReportsTask(IList<ContainerId> containerIds, SysreportType sysReportType);

        Task CreateCollectServerSysReportTask(int serverId, SysreportType sysReportType);

        Task CreateRunReport(ReportType reportType);

	    /// <summary>
	    /// Cancel, pause and resume each act on a list of task ids at once.
	    /// </summary>
	    void CancelTasks(IList<TaskId> taskIds);
        void PauseTasks(IList<TaskId> taskIds);
        void ResumeTasks(IList<TaskId> taskIds);
    }
}
