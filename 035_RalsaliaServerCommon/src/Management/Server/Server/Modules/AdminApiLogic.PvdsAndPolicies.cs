/*
 * Admin API operations that page through and fetch PVDs, CVDs, base images, groups and tasks,
 * export a single report as an Excel workbook, update licenses, manage policies and layer rules,
 * and store uploaded static data. Most read methods wrap a pagingStorageOperations call in
 * storage.RunQuery. Before running the query, some of them call AddReferenceFilter and
 * AddArchiveFilter with true or false on the page properties, and that choice decides which PVD
 * subset a listing covers. Write paths either run inside storage.RunUpdate behind validators, each
 * handed the major event code to report on failure, or delegate to policiesStore, the license
 * store or the static data stores. Rejected licenses and pending layer rules become a
 * FaultException carrying a ManagementServerFaultCode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using OfficeOpenXml;
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Common.Filter;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.StatisticsInfrastructure;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Dedup;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Management.Server.Server.License;
using Ralsalia.Server.Common.Management.Server.Server.ReportExporter;
using Ralsalia.Server.Common.Management.Server.Server.Validations;
using Ralsalia.Server.Common.MessageQueue;
using Ralsalia.Server.Common.StatisticsInfrastructure;
using Ralsalia.Server.Common.Stores;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    public partial class AdminApiLogic : IAdminApiLogic
    {
        /// <summary>
        /// Pages through layer rules details with the caller's page properties unchanged; no
        /// reference or archive filter is added here.
        /// </summary>
        public IQueryPage<BiRulesDetails> NextBiRulesDetails(Ralsalia.Management.Common.PageProperties pageProperties) {
            return storage.RunQuery(s => pagingStorageOperations.NextBiRulesDetails(s, pageProperties));
        }
        /// <summary>
        /// AsList turns the storage result into a list; the ids are passed through as given.
        /// </summary>
        public IList<BiRulesDetails> GetBiRulesDetails(IList<BIRulesId> biRulesIds) {
            return storage.RunQuery(s => pagingStorageOperations.GetBiRulesDetails(s, biRulesIds)).AsList();
        }

        public IQueryPage<Pvd> NextPvds(Ralsalia.Management.Common.PageProperties pageProperties) {
            // The filter is added before RunQuery, so the paging call sees it; false is the
            // counterpart of the true used by NextReferencePvds.
            AddReferenceFilter(pageProperties, false);
            return storage.RunQuery(s => pagingStorageOperations.NextPvds(s, pageProperties));
        }

        public IQueryPage<Pvd> NextCvdAppLayers(Ralsalia.Management.Common.PageProperties pageProperties) {
            AddReferenceFilter(pageProperties, false);
            // Same filtering as NextPvds, but the storage call also receives LayerStatus.Enforced
            // as an extra argument.
            return storage.RunQuery(s => pagingStorageOperations.NextPvds(s, pageProperties, LayerStatus.Enforced));
        }

        public IQueryPage<CvdMigrationDownloadStatusView> NextCvdsMigrationDownloadOnlyStatuses(Ralsalia.Management.Common.PageProperties pageProperties) {
            return storage.RunQuery(s => pagingStorageOperations.GetCvdsMigrationDownloadOnlyStatuses(s, pageProperties));
        }

        public IQueryPage<Pvd> NextArchivedPvds(Ralsalia.Management.Common.PageProperties pageProperties) {
            // Only the archive filter is set here, with true; unlike the other PVD listings, no
            // reference filter is added.
            AddArchiveFilter(pageProperties, true);
            return storage.RunQuery(s => pagingStorageOperations.NextPvds(s, pageProperties));
        }

        public IQueryPage<Pvd> NextCvds(Ralsalia.Management.Common.PageProperties pageProperties) {
            AddReferenceFilter(pageProperties, false);
            return storage.RunQuery(s => pagingStorageOperations.NextCvds(s, pageProperties));
        }

        /// <summary>
        /// Finds the page that holds pvdId, with the reference filter set to false and the archive
        /// filter set to false on the same page properties.
        /// </summary>
        public IQueryPage<Pvd> GetPvdsPageOf(Ralsalia.Management.Common.PageProperties pageProperties, PvdId pvdId) {
            AddReferenceFilter(pageProperties, false);
            AddArchiveFilter(pageProperties, false);
            return storage.RunQuery(s => pagingStorageOperations.GetPvdsPageOf(s, pageProperties, pvdId));
        }

        public IQueryPage<Pvd> NextReferencePvds(Ralsalia.Management.Common.PageProperties pageProperties) {
            AddReferenceFilter(pageProperties, true);
            AddArchiveFilter(pageProperties, false);
            return storage.RunQuery(s => pagingStorageOperations.NextPvds(s, pageProperties));
        }

        /// <summary>
        /// No filters are added, so the page depends only on what pageProperties already selects.
        /// </summary>
        public IQueryPage<Pvd> NextAllPvds(Ralsalia.Management.Common.PageProperties pageProperties) {
            return storage.RunQuery(s => pagingStorageOperations.NextPvds(s, pageProperties));
        }

        public IQueryPage<Pvd> GetReferencePvdsPageOf(Ralsalia.Management.Common.PageProperties pageProperties, PvdId pvdId) {
            AddReferenceFilter(pageProperties, true);
            AddArchiveFilter(pageProperties, false);
            // Same lookup as GetPvdsPageOf, but with the reference filter set to true.
            return storage.RunQuery(s => pagingStorageOperations.GetPvdsPageOf(s, pageProperties, pvdId));
        }

        public IQueryPage<Pvd> GetAllPvdsPageOf(Ralsalia.Management.Common.PageProperties pageProperties, PvdId pvdId) {
            // Only the archive filter (false) is added; the reference filter is left as the caller
            // supplied it.
            AddArchiveFilter(pageProperties, false);
            return storage.RunQuery(s => pagingStorageOperations.GetPvdsPageOf(s, pageProperties, pvdId));
        }

        public IList<Pvd> GetPvds(IList<PvdId> pvdIds) {
            return storage.RunQuery(s => pagingStorageOperations.GetPvds(s, pvdIds)).AsList();
        }

        public IList<RvmInstance> GetInstances(IList<long> instancesGuids) {
            return storage.RunQuery(s => pagingStorageOperations.GetInstances(s, instancesGuids)).AsList();
        }

        /// <summary>
        /// Exports one report as an in-memory Excel workbook with a single sheet named "Report";
        /// any other number of distinct ids produces no stream.
        /// </summary>
        public Stream DownloadReports(IList<long> reportIds) {
            // A HashSet drops duplicates. For example, [7, 7] becomes one id and is exported,
            // while [7, 8] gives two ids and falls through to null.
            IList<long> actualReportIds = new HashSet<long>(reportIds).ToList();
            if (actualReportIds.Count == 1) {
                var reportId = actualReportIds[0];
                var data = GetReportData(new ReportId(reportId));
                var excelBuilder = new ExcelBuilder();
                // The builder is configured before any data is written to the sheet.
                ExcelReportBuilderUtils.ConfigureReportBuilder(excelBuilder);
                var outputStream = new ExcelPackage();
                var worksheet = outputStream.Workbook.Worksheets.Add("Report");
                // Integrity reports are wrapped in WebCvdIntegrityReport, and the wrapper is built
                // instead of the raw report; every other report type is built directly.
                if (data.GetReportType() == ReportType.CvdIntegrityReport) {
                    var integrityReport = data as CvdIntegrityReport;
                    var webCvdIntegrityReport = new WebCvdIntegrityReport(integrityReport);
                    excelBuilder.BuildData(worksheet, webCvdIntegrityReport);
                } else {
                    excelBuilder.BuildData(worksheet, data);
                }
                var stream = new MemoryStream();
                stream.Position = 0;
                outputStream.SaveAs(stream);
                // Rewinding after SaveAs lets the caller read the workbook from its first byte;
                // otherwise the stream would sit at its end and read as empty.
                stream.Position = 0;
                return stream;
            }
            // An empty id list, or more than one distinct id, returns null rather than a stream.
            return null;
        }

        public StatisticEntityMap GetEntities()
        {
            return CommonServerStatisticsInfrastructure.GetEntities();
        }

        public StatisticsCollectorWrapper GetStatistics(int pageSize)
        {
            // Collects statistics through the shared infrastructure with the given page size; the
            // overload below also passes a timestamp.
            return CommonServerStatisticsInfrastructure.CollectStatistics(pageSize);
        }

        public StatisticsCollectorWrapper GetStatistics(int pageSize, DateTime timeStamp)
        {
            return CommonServerStatisticsInfrastructure.CollectStatistics(pageSize, timeStamp);
        }

        public string PruneStatistics(DateTime timeStamp)
        {
            // Returns the string that the infrastructure's prune produces for the given timestamp.
            return CommonServerStatisticsInfrastructure.PruneStatistics(timeStamp);
        }

        public ActiveDirectoryEntity GetActiveDirectoryUserByUsername(String username) {
            return storage.RunQuery(s => commonStorageOperations.GetActiveDirectoryUserByUsername(s, username));
        }

        /// <summary>
        /// The server list is read in one query and materialized before enqueuing. One
        /// DumpQueuesContents message with no payload then goes to each node's ID; an empty list
        /// sends nothing.
        /// </summary>
        public void DumpQueuesContents() {
            var serverNodes = storage.RunQuery(s => commonStorageOperations.GetServerList(s)).ToList();
            foreach (var serverNode in serverNodes) {
                messageQueue.EnqueueMessage(MessageType.DumpQueuesContents, serverNode.ID, null);
            }
        }
        /// <summary>
        /// Looks the ids up directly, with no reference or archive filter, and returns the query
        /// result without AsList; GetAllPvds below issues the identical call.
        /// </summary>
        public IQueryResult<Pvd> GetReferencePvds(IList<PvdId> pvdIds) {
            return storage.RunQuery(s => pagingStorageOperations.GetPvds(s, pvdIds));
        }
        public IQueryResult<Pvd> GetAllPvds(IList<PvdId> pvdIds) {
            return storage.RunQuery(s => pagingStorageOperations.GetPvds(s, pvdIds));
        }

        public IList<CvdHistoryEvent> GetPvdHistory(PvdId pvdId, bool includeSteadyStateTransactions, bool includeDebugEvents, bool isReference)
        {
            // The storage call takes isReference before the two include flags, a different order
            // from this method's parameters, so keep the arguments aligned when editing.
            return storage.RunQuery(s => pagingStorageOperations.GetPvdHistory(s, pvdId, isReference, includeSteadyStateTransactions, includeDebugEvents));
        }

        public IQueryPage<BaseImageWithCvdCount> NextBIs(Ralsalia.Management.Common.PageProperties pageProperties) {
            return storage.RunQuery(s => pagingStorageOperations.NextBIs(s, pageProperties));
        }

        public IList<BaseImageWithCvdCount> GetBIs(IList<int> biids)
        {
            return storage.RunQuery(s => pagingStorageOperations.GetBIs(s, biids)).AsList();
        }

        public IQueryPage<DomainGroup> NextGroups(RoleId role, Ralsalia.Management.Common.PageProperties pageProperties) {
            // Groups are paged for the given role.
            return storage.RunQuery(s => pagingStorageOperations.NextGroups(s, role, pageProperties));
        }

        public IList<DomainGroup> GetGroups(IList<GroupId> groupIds)
        {
            return storage.RunQuery(s => pagingStorageOperations.GetGroups(s, groupIds)).AsList();
        }

        public IQueryPage<Ralsalia.Common.SerializedObjects.Task> NextTasks(Ralsalia.Management.Common.PageProperties pageProperties) {
            return storage.RunQuery(s => pagingStorageOperations.NextTasks(s, pageProperties));
        }

        public IList<Ralsalia.Common.SerializedObjects.Task> GetTasks(IList<TaskId> taskIds)
        {
            return storage.RunQuery(s => pagingStorageOperations.GetTasks(s, taskIds)).AsList();
        }

        public IList<AppCaptureTaskInfo> GetAppCaptureTasks(IList<TaskId> taskIds)
        {
            // Each storage result is converted by Translate.ToAppCaptureTaskInfo, giving one
            // returned item per result.
            var tasksInfos = storage.RunQuery(s => managementStorageOperations.GetAppCaptureTasks(s, taskIds));
            return tasksInfos.Select(Translate.ToAppCaptureTaskInfo).ToList();
        }

        public LicenseInfo UpdateLicense(byte[] payload)
        {
            // A null result from the license store means the license was rejected and becomes an
            // ADD_LICENSE_FAILED / INVALID_LICENSE fault; the three overloads below follow the
            // same rule.
            var info = ManagementEnvironment.GetLicenseStore().UpdateLicense(new LicenseData(payload));
            if (info == null)
            {
                throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(
                    ServerEventMajorCode.ADD_LICENSE_FAILED, ServerEventMinorCode.INVALID_LICENSE));
            }
            return info;
        }

        public LicenseInfo UpdateLicense(string serial)
        {
            var info = ManagementEnvironment.GetLicenseStore().UpdateLicense(new LicenseData(serial));
            if (info == null)
            {
                throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(
                    ServerEventMajorCode.ADD_LICENSE_FAILED, ServerEventMinorCode.INVALID_LICENSE));
            }
            return info;
        }

        public LicenseInfo UpdateRvmLicense(byte[] payload)
        {
            // Passes true as the store's second argument, which is the only difference from
            // UpdateLicense(byte[]).
            var info = ManagementEnvironment.GetLicenseStore().UpdateLicense(new LicenseData(payload), true);
            if (info == null)
            {
                throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(
                    ServerEventMajorCode.ADD_LICENSE_FAILED, ServerEventMinorCode.INVALID_LICENSE));
            }
            return info;
        }

        public LicenseInfo UpdateRvmLicenseSerial(string serial)
        {
            // Serial form of UpdateRvmLicense: same true argument, with the LicenseData built from
            // the string.
            var info = ManagementEnvironment.GetLicenseStore().UpdateLicense(new LicenseData(serial), true);
            if (info == null)
            {
                throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(
                    ServerEventMajorCode.ADD_LICENSE_FAILED, ServerEventMinorCode.INVALID_LICENSE));
            }
            return info;
        }

        public void SetFactoryPolicy(DesktopPolicy desktopPolicy)
        {
            policiesStore.SetFactoryPolicy(desktopPolicy);
        }

        public PolicyIdentifier AddPolicy(DesktopPolicy desktopPolicy, string name, string description)
        {
            // Unlike UpdatePolicy, no upload validation runs here before the store call.
            return policiesStore.AddPolicy(desktopPolicy, name, description);
        }

        public void UpdatePolicyInfo(PolicyIdentifier policyIdentifier, string policyName, string description) {
            // The length check runs first and the name availability check after the debug log, so
            // a name that is already taken still leaves a log entry.
            validate.PolicyNameAndDescriptionLengthOk(policyName, description, ServerEventMajorCode.EDIT_POLICY_FAILED);
            logger.DebugFormat("UpdatePolicyInfoForAllVersion request: policy {0}, new name: {1}, new description: {2}", policyIdentifier, policyName, description);
            validate.PolicyNameAvailable(policyName, policyIdentifier, ServerEventMajorCode.EDIT_POLICY_FAILED);
            // The storage update runs only if both validators return without raising.
            storage.RunUpdate(s => managementStorageOperations.UpdatePolicyInfoForAllVersion(s, policyIdentifier, policyName, description));
        }

        public PolicyIdentifier UpdatePolicy(PolicyIdentifier policyIdentifier, DesktopPolicy desktopPolicy)
        {
            // The policy is validated before the store sees it, with EDIT_POLICY_FAILED as the
            // failure code.
            validate.ValidateUploadPolicy(desktopPolicy, ServerEventMajorCode.EDIT_POLICY_FAILED);
            return policiesStore.UpdatePolicy(policyIdentifier, desktopPolicy);
        }

        public BIRulesId AddBiRules(BiRules biRules, string name, string description)
        {
            return policiesStore.AddBiRules(biRules, name, description);
        }

        public void UpdateBiRulesInfo(BIRulesId biRulesId, string name, string description)
        {
            policiesStore.UpdateBiRulesInfo(biRulesId, name, description);
        }

        public void SetAsDefaultRules(BIRulesId biRulesId)
        {
            policiesStore.SetAsDefaultRules(biRulesId);
        }
        public void RemoveBiRules(IList<BIRulesId> biRulesIds)
        {
            // Forwards the whole id list to the store in a single call.
            policiesStore.RemoveBiRulesDetails(biRulesIds);
        }

        /// <summary>
        /// Queues a test of a layer rules draft on one CVD and returns the created task. Every
        /// lookup and check shares the update's session, and no task is created until all checks
        /// pass.
        /// </summary>
        public Ralsalia.Common.SerializedObjects.Task TestBiRulesDraft(BIRulesId biRulesId, PvdId pvdId, ImageIdentifier baseId, IList<ImageIdentifier> layerIds) {
            return storage.RunUpdate(delegate(NHibernate.ISession s) {
                var baseImage = commonStorageOperations.GetBaseImageByBiIdentifier(s, baseId, false);
                validate.BaseImageExists(baseId, baseImage, ServerEventMajorCode.TEST_BI_RULES_FAILED);
                // The base must exist and be a base layer; each entry of layerIds must exist and
                // be an app layer, and it is kept in order for the test.
                validate.ValidateIsBaseLayer(baseImage, ServerEventMajorCode.TEST_BI_RULES_FAILED);
                var layers = new List<BaseImage>();
                foreach (var iid in layerIds.Iterate()) {
                    var baseLayer = commonStorageOperations.GetBaseImageByBiIdentifier(s, iid, false);
                    validate.BaseImageExists(iid, baseLayer, ServerEventMajorCode.TEST_BI_RULES_FAILED);
                    validate.ValidateIsAppLayer(baseLayer, ServerEventMajorCode.TEST_BI_RULES_FAILED);
                    layers.Add(baseLayer);
                }
                var cvd = commonStorageOperations.GetCvd(s, pvdId);
                validate.ValidateCvdNotNull(pvdId, cvd, ServerEventMajorCode.TEST_BI_RULES_FAILED);
                // A CVD with a task in progress is rejected before the rules are loaded.
                taskMonitor.VerifyNoTasksInProgress(pvdId, ServerEventMajorCode.TEST_BI_RULES_FAILED);
                var rulesDetails = commonStorageOperations.GetBiRulesDetails(s, biRulesId, false);
                // Rules in Pending status are rejected with BI_RULES_NOT_DRAFT, naming the rules;
                // any other status continues.
                if(rulesDetails.Status == BiRulesStatus.Pending)
                    throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(cvd.PvdId, ServerEventMajorCode.TEST_BI_RULES_FAILED, ServerEventMinorCode.BI_RULES_NOT_DRAFT, rulesDetails.Name));
                // Layer assignment is verified for this single PVD with the base and layers, an
                // empty second image list and false, still before any task exists.
                assignmentCompatibilityVerifier.VerifyAction(
                    () => verifier.ValidateLayersAssignment(new List<PvdId> { pvdId }, baseId, layerIds.Iterate().ToList(), new List<ImageIdentifier>(), false),
                    ServerEventMajorCode.TEST_BI_RULES_FAILED);
                // The task name joins the layer rules label, the rules name, a comma and the CVD
                // details, for example label + "Rules A" + ", " + details.
                var task = taskMonitor.CreateTask(ManagementStrings.LayerRulesColon() + rulesDetails.Name + ", " + elementNameUtil.CvdDetails(pvdId, cvd), TaskName.TestBIRulesDraft);
                // The store receives the open session and the new task, so the test setup runs
                // inside this update.
                policiesStore.TestBiRulesDraft(s, rulesDetails, cvd, baseImage, layers, task);
                return task;
            });
        }

        public bool AddStaticMinimalSet(byte[] payload)
        {
            // Returns the store's boolean result for the upload.
            return StaticMinimalSetStore.AddStaticMinimalSet(payload);
        }

        public byte[] GetStaticMinimalSetContent()
        {
            return StaticMinimalSetStore.GetStaticMinimalSetContent();
        }

        public void RemoveStaticMinimalSet()
        {
            StaticMinimalSetStore.RemoveStaticMinimalSet();
        }

        public bool AddDesktopInstaller(byte[] payload)
        {
            return DesktopInstallerStore.StoreData(payload);
        }

        public byte[] GetDesktopInstaller()
        {
            return DesktopInstallerStore.GetData();
        }

        public bool AddCommonFilesList(byte[] payload)
        {
            // The payload is converted first, and the converted list is what gets stored, not the
            // raw bytes.
            var commonFilesList = CommonFilesList.ConvertList(payload);
            return CommonFilesStore.StoreData(commonFilesList);
        }

        public void AssignPolicy(IList<PvdId> pvdIds, PolicyIdentifier policyIdentifier) {
            // Starts empty so that ThrowOnFailCvds always gets a list.
            IList<string> failed = new List<string>();
            storage.RunUpdate(delegate(NHibernate.ISession session) {
                // The CVD lookup goes through storage.RunQuery rather than the session passed to
                // this delegate.
                var cvds = storage.RunQuery(s => managementStorageOperations.GetCvdsWithContainers(s, pvdIds));
                validate.ValidateCvdsExists(pvdIds, cvds, ServerEventMajorCode.ASSIGN_POLICY_FAILED);
                // The list is replaced by the validator's result, and the validator is given the
                // requested count.
                cvds = validate.ValidateCvdsAreNotArchive(cvds, pvdIds.Count, ServerEventMajorCode.ASSIGN_POLICY_FAILED);
                // The inner overload, called with false, returns the strings for the CVDs whose
                // assignment failed.
                failed = AssignPolicy(cvds, policyIdentifier, false);
            });
            // Failures are reported only after RunUpdate returns, outside the update delegate.
            ThrowOnFailCvds(failed, ServerEventMajorCode.ASSIGN_POLICY_FAILED);
        }
    }
}
