/*
 * Exposes admin operations for collections, base images and layers, CVD inventory and program-file
 * diffs, reports and alarms, forwarding each to InternalAdminApi. Every method wraps its call in a
 * lambda and hands it, along with its parameters, to Executor through either RunLicensed or
 * RunNonLicensed. GetServerVersion is the one exception: it reads RalsaliaAssembly.AssemblyVersion
 * and never calls InternalAdminApi. The PrincipalPermission attribute makes .NET check the current
 * principal's role before the body runs, so a caller lacking the role gets a SecurityException and
 * Executor is never reached. Report methods chain by ReportId: Generate methods other than
 * GenerateWebCvdIntegrityReport return the id that GetReportContent, GetReportData and
 * DeleteReports take.
 */
#region Using

using System;
using System.Collections.Generic;
using System.Security.Permissions;
using System.ServiceProcess;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

#endregion

namespace Ralsalia.Server.Common.Management.Server.Server
{
    public partial class LicensedAdminApi : IAdminApi
    {
        /// <summary>
        /// The role is matched as a literal string, so renaming or mistyping it changes who may
        /// call the method. The ids list is captured by the lambda and also passed to Executor, so
        /// both receive the same list instance.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListCvds")]
        public IList<CollectionInfo> GetCollections(IList<CollectionId> ids)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.GetCollections(ids), ids);
        }

        /// <summary>
        /// Same role and call path as GetCollections, differing only in the InternalAdminApi method
        /// it calls.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListCvds")]
        public IList<CollectionInfo> GetCollectionsWithCount(IList<CollectionId> ids)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.GetCollectionsWithCount(ids), ids);
        }
        
        /// <summary>
        /// Needs AdministerBaseImages rather than the ListBaseImages used by the base-image reads,
        /// and returns a TaskInfo rather than the captured layer. biId is nullable and forwarded as
        /// is, so InternalAdminApi decides what a null means.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerBaseImages")]
        public TaskInfo CaptureLayer(PvdId pvdId, int? biId, string name,
            string description, ImageVersion version, LayerType layerType, IList<LicenseKey> licenseKeys)
        {
            // Every parameter appears twice, inside the lambda and again in Executor's argument
            // list. A new parameter has to be added in both places to reach InternalAdminApi and
            // Executor alike.
            return Executor.RunLicensed(() => InternalAdminApi.CaptureLayer(
                pvdId,
                biId,
                name,
                description,
                version,
                layerType,
                licenseKeys), pvdId, biId, name, description, version, layerType, licenseKeys);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListBaseImages")]
        public BaseImageInfo GetBaseImage(string name, ImageVersion version)
        {
            // The result is kept in a local and returned without a null check, so whatever
            // InternalAdminApi yields reaches the caller unchanged.
            var bi = Executor.RunNonLicensed(() => InternalAdminApi.GetBaseImage(name, version), name, version);

            return bi;
        }

        /// <summary>
        /// Returns one page of the collection's CVDs per call. pageProperties is forwarded
        /// untouched, so the page size and position are whatever the caller set.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListCvds")]
        public QueryPage<ManagementCvdInfo> NextCollectionCvds(CollectionId collectionId,
            PageProperties pageProperties)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.NextCollectionCvds(collectionId, pageProperties),
                collectionId, pageProperties);
        }

        /// <summary>
        /// Returns CVD records but is guarded by ListBaseImages rather than ListCvds. layerStatus
        /// and isBaseImage are forwarded unchanged.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListBaseImages")]
        public QueryPage<ManagementCvdInfo> NextBiImageCvds(
            PageProperties pageProperties,
            int biId, LayerStatus layerStatus,
            bool isBaseImage)
        {
            return Executor.RunNonLicensed(
                () => InternalAdminApi.NextBiImageCvds(
                    pageProperties,
                    biId,
                    layerStatus,
                    isBaseImage), pageProperties, biId, layerStatus, isBaseImage);
        }

        /// <summary>
        /// Counterpart of NextCollectionCvds with the same role and inputs, paging PvdId values
        /// instead of full ManagementCvdInfo records.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListCvds")]
        public QueryPage<PvdId> NextCollectionCvdIds(CollectionId collectionId, PageProperties pageProperties)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.NextCollectionCvdIds(collectionId, pageProperties),
                collectionId, pageProperties);
        }

        /// <summary>
        /// The int count comes straight from InternalAdminApi, with no local adjustment.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListCvds")]
        public int CountCollectionElements(CollectionId collectionId)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.CountCollectionElements(collectionId), collectionId);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListCvds")]
        public IList<CollectionInfo> ListCvdStaticCollections(PvdId id)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.ListCvdStaticCollections(id), id);
        }

        /// <summary>
        /// Guarded by AdministerCvds and run through RunLicensed. The bool from InternalAdminApi is
        /// returned unchanged.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerCvds")]
        public bool AssignCollectionPolicy(CollectionId collectionId,
            PolicyIdentifier policyIdentifier)
        {
            return Executor.RunLicensed(() => InternalAdminApi.AssignCollectionPolicy(collectionId, policyIdentifier),
                collectionId, policyIdentifier);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "SupportCvds")]
        public TaskInfo EnforceAllLayers(IList<PvdId> id, IList<PvdId> blocked, bool mCleanup)
        {
            return Executor.RunLicensed(() => InternalAdminApi.EnforceAllLayers(id, blocked, false), id, mCleanup,
                blocked);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerReferenceCvds")]
        public TaskInfo EnforceBaseImageToReference(IList<PvdId> pvdIds, bool mCleanup, IList<PvdId> blocked)
        {
            return Executor.RunLicensed(() => InternalAdminApi.EnforceBaseImageToReference(pvdIds, false, blocked), pvdIds,
                mCleanup, blocked);
        }

        /// <summary>
        /// The demand is for a role literally named "Everyone", checked in the same way as every
        /// other role in this class.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "Everyone")]
        public Version GetServerVersion()
        {
            // Passes null as the argument list because the method takes no parameters. The lambda
            // only reads the assembly version.
            return Executor.RunNonLicensed(() => RalsaliaAssembly.AssemblyVersion, null);
        }

        /// <summary>
        /// Takes a PvdId under ListCvds, whereas GetBiMachineInventory takes an ImageIdentifier
        /// under ListBaseImages. Both return a MachineInventory.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListCvds")]
        public MachineInventory GetCvdMachineInventory(PvdId pvdId)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.GetCvdMachineInventory(pvdId), pvdId);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListBaseImages")]
        public MachineInventory GetBiMachineInventory(ImageIdentifier biId)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.GetBiMachineInventory(biId), biId);
        }

        /// <summary>
        /// Returns raw bytes built by InternalAdminApi. How cvdIds and collectionIds combine into
        /// one report is decided there.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListCvds")]
        public byte[] CvdProgramFileInventoryReport(IList<PvdId> cvdIds, IList<CollectionId> collectionIds)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.CvdProgramFileInventoryReport(cvdIds, collectionIds),
                cvdIds, collectionIds);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListBaseImages")]
        public byte[] ProgramFileCvdDiff(ImageIdentifier biId, IList<ImageIdentifier> addedAppLayers,
            IList<ImageIdentifier> removedAppLayers,
            IList<PvdId> cvdIds, IList<CollectionId> collectionIds, bool enforce, bool mCleanup, bool plain)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.ProgramFileCvdDiff(biId, addedAppLayers,
                removedAppLayers,
                cvdIds, collectionIds, enforce, false, plain), biId, addedAppLayers, removedAppLayers,
                cvdIds, collectionIds, enforce, mCleanup);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListBaseImages")]
        public byte[] ProgramFileDeviceDiff(ImageIdentifier biId, IList<ImageIdentifier> addedAppLayers,
            IList<ImageIdentifier> removedAppLayers,
            IList<ContainerId> deviceIds)
        {
            return Executor.RunNonLicensed(
                () => InternalAdminApi.ProgramFileDeviceDiff(biId, addedAppLayers, removedAppLayers, deviceIds), biId,
                addedAppLayers, deviceIds);
        }

        /// <summary>
        /// Compares a single identifier against a list, despite the singular-looking name biId2.
        /// The resulting bytes come from InternalAdminApi.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListBaseImages")]
        public byte[] ProgramFileBiDiff(ImageIdentifier biId1, IList<ImageIdentifier> biId2)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.ProgramFileBiDiff(biId1, biId2), biId1, biId2);
        }

        /// <summary>
        /// Same inputs and role as ProgramFileBiDiff but calls PlainProgramFileBiDiff, so the two
        /// can produce different bytes for the same inputs.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListBaseImages")]
        public byte[] PlainProgramFileBiDiff(ImageIdentifier biId, IList<ImageIdentifier> biIds)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.PlainProgramFileBiDiff(biId, biIds), biId, biIds);
        }

        /// <summary>
        /// The ExtendedArchiveInfo items returned here have the type RevertCvd takes as
        /// archiveInfo. A caller lists archives first and then picks one to revert to.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListCvds")]
        public IList<ExtendedArchiveInfo> GetCvdArchives(PvdId pvdId)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.GetCvdArchives(pvdId), pvdId);
        }

        /// <summary>
        /// Needs SupportCvds, a different role from the ListCvds used to list archives. It returns
        /// a TaskInfo, and systemOnly and allowDecrypted are forwarded unchanged.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "SupportCvds")]
        public TaskInfo RevertCvd(PvdId pvdId, ExtendedArchiveInfo archiveInfo, DomainInfo domainInfo, bool systemOnly,
            bool allowDecrypted)
        {
            return Executor.RunLicensed(
                () => InternalAdminApi.RevertCvd(pvdId, archiveInfo, domainInfo, systemOnly, allowDecrypted), pvdId,
                archiveInfo, systemOnly, allowDecrypted);
        }

        /// <summary>
        /// The lambda returns nothing, so no value comes back and the caller learns nothing about
        /// the outcome from a return value.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "SupportDevices")]
        public void RestartContainers(IList<ContainerId> containerIds)
        {
            Executor.RunLicensed(() => InternalAdminApi.RestartContainers(containerIds), containerIds);
        }

        /// <summary>
        /// Same shape as RestartContainers, but takes collection ids rather than container ids.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "SupportDevices")]
        public void RestartCollection(IList<CollectionId> collectionIds)
        {
            Executor.RunLicensed(() => InternalAdminApi.RestartCollection(collectionIds), collectionIds);
        }

        /// <summary>
        /// reportId is expected from one of the Generate methods. reportFormat is forwarded with
        /// it, and InternalAdminApi builds the bytes.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListReports")]
        public byte[] GetReportContent(ReportId reportId, ReportFormat reportFormat)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.GetReportContent(reportId, reportFormat), reportId,
                reportFormat);
        }

        /// <summary>
        /// Uses the same ReportId as GetReportContent but returns a ReportData object instead of
        /// formatted bytes.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListReports")]
        public ReportData GetReportData(ReportId reportId)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.GetReportData(reportId), reportId);
        }

        /// <summary>
        /// Needs AdministerReports, while reading reports needs only ListReports. The returned
        /// ReportId is the handle for GetReportContent, GetReportData and DeleteReports.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerReports")]
        public ReportId GenerateModuleReport(
            string name,
            ImageIdentifier biIdentifier,
            IList<ImageIdentifier> addedLayerIdentifiers,
            IList<ImageIdentifier> removedLayerIdentifiers,
            IList<PvdId> pvdIds,
            IList<CollectionId> collectionIds)
        {
            return Executor.RunLicensed(
                () => InternalAdminApi.GenerateModuleReport(name, biIdentifier, addedLayerIdentifiers,
                    removedLayerIdentifiers, pvdIds, collectionIds),
                name, biIdentifier, addedLayerIdentifiers, removedLayerIdentifiers, pvdIds, collectionIds);
        }

        /// <summary>
        /// Takes a report name plus CVD and collection id lists, and returns the new report's id.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerReports")]
        public ReportId GenerateDeviceHardwareReport(string reportName,
            IList<PvdId> pvdIds, IList<CollectionId> collectionIds)
        {
            return Executor.RunLicensed(
                () => InternalAdminApi.GenerateDeviceHardwareReport(reportName, pvdIds, collectionIds),
                reportName, pvdIds, collectionIds);
        }

        /// <summary>
        /// Volumes are identified by plain ints and forwarded as is.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerReports")]
        public ReportId GenerateServerStorageReport(string name, IList<int> volumeIds)
        {
            return Executor.RunLicensed(() => InternalAdminApi.GenerateServerStorageReport(name, volumeIds), name,
                volumeIds);
        }

        /// <summary>
        /// Report form of ProgramFileCvdDiff: it takes the same kinds of inputs but returns a
        /// ReportId for later retrieval instead of bytes.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerReports")]
        public ReportId GenerateProgramFileCvdDiffReport(string reportName, ImageIdentifier biId,
            IList<ImageIdentifier> addedLayerIdentifiers,
            IList<ImageIdentifier> removedLayerIdentifiers, IList<PvdId> cvdIds,
            IList<CollectionId> collectionIds)
        {
            return Executor.RunLicensed(
                () => InternalAdminApi.GenerateProgramFileCvdDiffReport(reportName, biId, addedLayerIdentifiers,
                    removedLayerIdentifiers, cvdIds, collectionIds),
                reportName, biId, addedLayerIdentifiers, cvdIds, collectionIds);
        }

        /// <summary>
        /// Returns a ReportId. GenerateWebCvdIntegrityReport below takes identical inputs but
        /// returns a ScheduleResult instead.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerReports")]
        public ReportId GenerateCvdIntegrityReport(string reportName, PvdId cvdId,
            CvdIntegrityMode integrityMode)
        {
            return Executor.RunLicensed(
                () => InternalAdminApi.GenerateCvdIntegrityReport(reportName, cvdId, integrityMode), reportName, cvdId,
                integrityMode);
        }

        /// <summary>
        /// Its ScheduleResult is not a ReportId, so its output cannot be passed directly to
        /// GetReportContent or DeleteReports.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerReports")]
        public ScheduleResult GenerateWebCvdIntegrityReport(string reportName, PvdId cvdId,
            CvdIntegrityMode integrityMode)
        {
            return Executor.RunLicensed(
                () => InternalAdminApi.GenerateWebCvdIntegrityReport(reportName, cvdId, integrityMode), reportName,
                cvdId,
                integrityMode);
        }

        /// <summary>
        /// Checks a single layer on the given volume id. Both values go to InternalAdminApi
        /// unchanged.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerReports")]
        public ReportId GenerateLayerIntegrityReport(string reportName, ImageIdentifier layerId, int volumeId)
        {
            return
                Executor.RunLicensed(() => InternalAdminApi.GenerateLayerIntegrityReport(reportName, layerId, volumeId),
                    reportName, layerId, volumeId);
        }

        /// <summary>
        /// The template is addressed by Guid rather than by any of the id types used elsewhere in
        /// this class.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerReports")]
        public ReportId GenerateSystemTemplateReport(string reportName, Guid templateGuid)
        {
            return Executor.RunLicensed(() => InternalAdminApi.GenerateSystemTemplateReport(reportName, templateGuid),
                reportName, templateGuid);
        }

        /// <summary>
        /// Takes ReportId values returned by the Generate methods. The void lambda means nothing is
        /// reported back to the caller.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerReports")]
        public void DeleteReports(IList<ReportId> reportsId)
        {
            Executor.RunLicensed(() => InternalAdminApi.DeleteReports(reportsId), reportsId);
        }

        /// <summary>
        /// Alarm reads require ListEvents and go through RunLicensed, unlike most other read
        /// operations in this class. Paging follows the caller's pageProperties.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListEvents")]
        public IQueryPage<AlarmInfo> NextAlarms(PageProperties pageProperties)
        {
            return Executor.RunLicensed(() => InternalAdminApi.NextAlarms(pageProperties), pageProperties);
        }

        /// <summary>
        /// Fetches several alarms by id in one call, whereas GetAlarmInfo fetches one.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListEvents")]
        public IList<AlarmInfo> GetAlarms(IList<AlarmId> alarmIds)
        {
            return Executor.RunLicensed(() => InternalAdminApi.GetAlarms(alarmIds), alarmIds);
        }

        /// <summary>
        /// Looks up an alarm by CVD rather than by AlarmId and returns a single AlarmInfo.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListEvents")]
        public AlarmInfo GetCvdAlarm(PvdId pvdId)
        {
            return Executor.RunLicensed(() => InternalAdminApi.GetCvdAlarm(pvdId), pvdId);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListEvents")]
        public AlarmInfo GetAlarmInfo(AlarmId alarmId)
        {
            return Executor.RunLicensed(() => InternalAdminApi.GetAlarmInfo(alarmId), alarmId);
        }

        /// <summary>
        /// Guarded by ListCvds like the other CVD reads, but run through RunLicensed rather than
        /// RunNonLicensed.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListCvds")]
        public IList<ManagementCvdInfo> GetProblematicCvds(IList<PvdId> pvdIds)
        {
            return Executor.RunLicensed(() => InternalAdminApi.GetProblematicCvds(pvdIds), pvdIds);
        }

        /// <summary>
        /// Takes a cvdId alongside the page properties. Both are forwarded to InternalAdminApi,
        /// which chooses the page returned.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "ListCvds")]
        public QueryPage<ManagementCvdInfo> GetProblematicCvdsPageOf(PageProperties pageProperties, PvdId cvdId)
        {
            return Executor.RunLicensed(() => InternalAdminApi.GetProblematicCvdsPageOf(pageProperties, cvdId),
                pageProperties, cvdId);
        }
    }
}
