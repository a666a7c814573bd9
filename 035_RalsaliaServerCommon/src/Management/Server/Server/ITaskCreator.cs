/*
 * Declares the operations that start management tasks. These include assigning base images and
 * layers; capturing, reverting, archiving, moving and removing CVDs; volume and driver work;
 * integrity scans; sys-report collection; settings export and import; and report runs. Most calls
 * take a Task or TaskId of the kind ITaskMonitor's Create… methods return, and many return a long
 * whose meaning the interface does not state.
 */
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Management.Server.Server.Reports.ProgramList;
using Ralsalia.Server.Common.MessageQueue;
using Ralsalia.Server.Common.Reports;
using System.Collections.Generic;

namespace Ralsalia.Server.Common.Management.Server.Server
{
    public interface ITaskCreator
    {
        /// <summary>
        /// AssignBi takes any number of assignment pairs, while AssignLayers below takes one
        /// AssignmentDataV2. Both share the AssignBiType and AssignBiFlags qualifiers, reached
        /// through the Stores and Entities namespaces.
        /// </summary>
        long AssignBi(TaskId taskId, IEnumerable<AssignmentData> assignmentPairs, Stores.AssignBiType assignBiType, Entities.AssignBiFlags assignFlags);
        long AssignLayers(TaskId taskId, AssignmentDataV2 assignmentData, Stores.AssignBiType assignBiType, Entities.AssignBiFlags assignFlags);
        long CaptureBi(ImageIdentifier biIdentifier, PvdId pvdId, string name, Task task);
        long RevertCvd(PvdId pvdId, ExtendedArchiveInfo archiveInfo, Task task, DomainInfo domainInfo, bool systemOnly);
        void ArchiveCvd(PvdId pvdId, Task task);
        long RemoveCvds(IList<PvdId> pvdIds, Task task);
        void SendContainerMessage(IEnumerable<Container> validContainers, MessageType type);
        /// <summary>
        /// Alongside the base image, the caller passes separate lists of layers to add and to
        /// remove, plus domain info and the uOnly flag.
        /// </summary>
        long AssignContainer(PvdId pvdId, ContainerId containerId, Task task, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedLayerIds, IList<ImageIdentifier> removedLayers, DomainInfo info, bool uOnly);
        void TestBiRulesDraft(BIRulesId biRulesId, PvdId pvdId, PolicyIdentifier originalPolicyIdentifier, Task task);
        long MoveCvd(IList<PvdId> pvdIds, Task task, Volume volume);
        void CloneBi(IList<ImageIdentifier> biId, Task task, Volume volume);
        void TrackSettingsExport(string exportToolIp, int exportToolPort, Task task);
        void TrackSettingsImport(string exportToolIp, int exportToolPort, Task task);
        void RemoveVolume(Task task, Volume volume);
        /// <summary>
        /// Unlike RemoveVolume, the forced removal also takes the IVolumeMounter to use.
        /// </summary>
        void ForceRemoveVolume(Task task, IVolumeMounter mounter, Volume volume);
        long CreateReferenceCvdFromBi(Task task, ImageIdentifier biIdentifier, PvdId pvdId);
        long ImportDrivers(Task task, string path, FolderId folderId, bool keepFolderStructure);
        /// <summary>
        /// These four take no Task, unlike most operations above; only the light scan is narrowed
        /// to a single CVD.
        /// </summary>
        void CreateEternalCleaner();
        void CreateBackgroundSisIntegrity();
        void CreateDataIntegrityScanTask();
        void CreateLightIntegrityScanTask(PvdId cvdId);
        long MoveServiceFiles(Volume volume, Task task);
        long CollectDeviceSysReports(Task task, IList<ContainerId> containerIds, SysreportCollectionInfo sysreportCollectionInfo);
        long CollectServerSysReport(Task task, int serverId, SysreportCollectionInfo sysreportCollectionInfo);
        long BiLessRebase(Task task, ContainerId containerId, PvdId targetCvdId, DomainInfo domainInfo);
        long CaptureAppLayer(PvdId pvdId, Task task);
        void RunReport(ReportId reportId, ReportType reportType, IRunReportParams reportParams);
        void SyncGatewayLogonMessage();
        /// <summary>
        /// licenseKeys is an array, so several keys can be given for one captured layer.
        /// </summary>
        long CaptureVirtualDiskAppLayer(Task task, string virtualDiskPath, string appLayerName, int volumeId, string[] licenseKeys);
    }
}
