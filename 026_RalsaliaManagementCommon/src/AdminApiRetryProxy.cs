using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.IO;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.StatisticsInfrastructure;
using Ralsalia.Management.ReportCommon;
using Ralsalia.Common.Signatures;
using System.ServiceModel.Security;
using Ralsalia.Common.Logger;

namespace Ralsalia.Management.Common
{
    /// <summary>
    /// Decorates an admin API connection with retries: every operation runs on DecoratedAdminApi,
    /// and a call that throws is handed to Retry, which may reconnect and set a new
    /// DecoratedAdminApi; the call then runs again for as long as Retry returns true. A fault from
    /// the service or a refused access is the service's answer, so Retry is told not to retry it.
    /// A call that succeeds reports it through ValidTry.
    /// </summary>
    public abstract class AdminApiRetryProxy : IAdminApi
    {
        protected static readonly ILogger logger = LogFactory.GetLogger(typeof(AdminApiRetryProxy));

        /// <summary>
        /// The connection that the operations run on; subclasses replace it when they reconnect.
        /// </summary>
        protected IAdminApi DecoratedAdminApi { get; set; }

        /// <summary>
        /// Called after a failed call; shouldRetry is false when running the call again would
        /// not change the answer. Returns whether to run the call again; when false, the
        /// exception reaches the caller.
        /// </summary>
        protected abstract bool Retry(Exception e, bool shouldRetry);

        /// <summary>
        /// Called after each call that succeeded.
        /// </summary>
        protected abstract void ValidTry();

        private T RunRetries<T>(Func<T> call)
        {
            while (true)
            {
                try
                {
                    // The lambda reads DecoratedAdminApi at call time, so a retry runs on the
                    // connection that Retry put in place.
                    T result = call();
                    ValidTry();
                    return result;
                }
                catch (Exception e)
                {
                    bool shouldRetry = !(e is FaultException) && !(e is SecurityAccessDeniedException);
                    logger.DebugFormat("Admin API call failed ({0}), retry allowed: {1}", e.Message, shouldRetry);
                    if (!Retry(e, shouldRetry))
                    {
                        throw;
                    }
                }
            }
        }

        private void RunRetries(Action call)
        {
            RunRetries(() =>
            {
                call();
                return true;
            });
        }

        public string ManagementHighAvailabilityWarningMessage()
        {
            return RunRetries(() => DecoratedAdminApi.ManagementHighAvailabilityWarningMessage());
        }

        public ReportingParameter[] ReportingGetReportParameters(string path)
        {
            return RunRetries(() => DecoratedAdminApi.ReportingGetReportParameters(path));
        }

        public ReportingCatalogItem ReportingCreateReport(string report, string description, byte[] definition)
        {
            return RunRetries(() => DecoratedAdminApi.ReportingCreateReport(report, description, definition));
        }

        public void ReportingDeleteItems(IList<string> reports)
        {
            RunRetries(() => DecoratedAdminApi.ReportingDeleteItems(reports));
        }

        public ReportingCatalogItem ReportingUpdateReport(string report, string name, string description, byte[] definition)
        {
            return RunRetries(() => DecoratedAdminApi.ReportingUpdateReport(report, name, description, definition));
        }

        public Stream ReportingGenerateReport(string reportPath, string sessionId, string format, string devInfo)
        {
            return RunRetries(() => DecoratedAdminApi.ReportingGenerateReport(reportPath, sessionId, format, devInfo));
        }

        public string ReportingValidateReportGeneration(string reportPath, ParameterValue[] parameters, string format)
        {
            return RunRetries(() => DecoratedAdminApi.ReportingValidateReportGeneration(reportPath, parameters, format));
        }

        public ReportingCatalogItem[] ReportingListReports(string searchString, bool[] typeFileters)
        {
            return RunRetries(() => DecoratedAdminApi.ReportingListReports(searchString, typeFileters));
        }

        public ReportingCatalogItem[] ReportingListReportsByName(string searchString)
        {
            return RunRetries(() => DecoratedAdminApi.ReportingListReportsByName(searchString));
        }

        public IList<ValidationProblem> ValidateReportServer(ReportServerInfo serverInfo)
        {
            return RunRetries(() => DecoratedAdminApi.ValidateReportServer(serverInfo));
        }

        public EmailSettingInfo GetEmailSettingInfo()
        {
            return RunRetries(() => DecoratedAdminApi.GetEmailSettingInfo());
        }

        public void SetEmailSettingInfo(EmailSettingInfo info)
        {
            RunRetries(() => DecoratedAdminApi.SetEmailSettingInfo(info));
        }

        public ReportServerInfo GetReportServerInfo()
        {
            return RunRetries(() => DecoratedAdminApi.GetReportServerInfo());
        }

        public void SetReportServerInfo(ReportServerInfo info)
        {
            RunRetries(() => DecoratedAdminApi.SetReportServerInfo(info));
        }

        public void UpdateBaseImageInfo(ImageIdentifier imageIdentifier, string name, string description)
        {
            RunRetries(() => DecoratedAdminApi.UpdateBaseImageInfo(imageIdentifier, name, description));
        }

        public void RemoveBaseImageVersion(IList<ImageIdentifier> biIdentifiers)
        {
            RunRetries(() => DecoratedAdminApi.RemoveBaseImageVersion(biIdentifiers));
        }

        public BaseImageInfo GetBaseImage(ImageIdentifier biIdentifier)
        {
            return RunRetries(() => DecoratedAdminApi.GetBaseImage(biIdentifier));
        }

        public IList<BaseImageInfo> GetAllBaseImages()
        {
            return RunRetries(() => DecoratedAdminApi.GetAllBaseImages());
        }

        public bool RemoveTask(TaskId taskId)
        {
            return RunRetries(() => DecoratedAdminApi.RemoveTask(taskId));
        }

        public TaskInfo AssignContainerToAnExistingCvd(ContainerId containerId, PvdId pvdId, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedLayers, IList<ImageIdentifier> removedLayers, DomainInfo domainInfo, bool uOnly, bool allowDecrypted)
        {
            return RunRetries(() => DecoratedAdminApi.AssignContainerToAnExistingCvd(containerId, pvdId, biIdentifier, addedLayers, removedLayers, domainInfo, uOnly, allowDecrypted));
        }

        public TaskInfo AssignContainerToAnExistingReferenceCvd(ContainerId containerId, PvdId pvdId, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedLayers, IList<ImageIdentifier> removedLayers, DomainInfo domainInfo, bool uOnly, bool allowDecrypted)
        {
            return RunRetries(() => DecoratedAdminApi.AssignContainerToAnExistingReferenceCvd(containerId, pvdId, biIdentifier, addedLayers, removedLayers, domainInfo, uOnly, allowDecrypted));
        }

        public IList<CvdDevicePair> AssignContainerToNewCvd(IList<ContainerId> containerIds, PolicyIdentifier policyIdentifier, ImageIdentifier biIdentifier, IList<ImageIdentifier> layerIdentifiers, int volumeId)
        {
            return RunRetries(() => DecoratedAdminApi.AssignContainerToNewCvd(containerIds, policyIdentifier, biIdentifier, layerIdentifiers, volumeId));
        }

        public void AssignContainerToNewReferenceCvd(IList<ContainerId> containerIds, PolicyIdentifier policyIdentifier, ImageIdentifier biIdentifier, IList<ImageIdentifier> layers, int volumeId)
        {
            RunRetries(() => DecoratedAdminApi.AssignContainerToNewReferenceCvd(containerIds, policyIdentifier, biIdentifier, layers, volumeId));
        }

        public void RejectContainers(IList<ContainerId> containersIds)
        {
            RunRetries(() => DecoratedAdminApi.RejectContainers(containersIds));
        }

        public void ConfirmRestore(ContainerId containerId, bool systemOnly, bool allowDecrypted)
        {
            RunRetries(() => DecoratedAdminApi.ConfirmRestore(containerId, systemOnly, allowDecrypted));
        }

        public ContainerInfo ForceUpload(ContainerId containerId)
        {
            return RunRetries(() => DecoratedAdminApi.ForceUpload(containerId));
        }

        public ContainerInfo ForceUploadReference(ContainerId containerId)
        {
            return RunRetries(() => DecoratedAdminApi.ForceUploadReference(containerId));
        }

        public void ConfirmReferenceRestore(ContainerId containerId, bool systemOnly, bool allowDecrypted)
        {
            RunRetries(() => DecoratedAdminApi.ConfirmReferenceRestore(containerId, systemOnly, allowDecrypted));
        }

        public void RemoveContainers(IList<ContainerId> containersIds)
        {
            RunRetries(() => DecoratedAdminApi.RemoveContainers(containersIds));
        }

        public TaskInfo AssignBi(IList<PvdId> ids, IList<PvdId> blocked, ImageIdentifier biIdentifier, bool downloadOnly = false)
        {
            return RunRetries(() => DecoratedAdminApi.AssignBi(ids, blocked, biIdentifier, downloadOnly));
        }

        public TaskInfo UpdateAppLayers(IList<PvdId> ids, IList<PvdId> blocked, IList<ImageIdentifier> addedLayerIdentifiers, IList<ImageIdentifier> removedLayerIdentifiers, bool downloadOnly = false)
        {
            return RunRetries(() => DecoratedAdminApi.UpdateAppLayers(ids, blocked, addedLayerIdentifiers, removedLayerIdentifiers, downloadOnly));
        }

        public TaskInfo AssignBiToReference(IList<PvdId> ids, IList<PvdId> blocked, ImageIdentifier biIdentifier)
        {
            return RunRetries(() => DecoratedAdminApi.AssignBiToReference(ids, blocked, biIdentifier));
        }

        public TaskInfo UpdateAppLayersToReference(IList<PvdId> ids, IList<PvdId> blocked, IList<ImageIdentifier> addedLayerIdentifiers, IList<ImageIdentifier> removedLayerIdentifiers)
        {
            return RunRetries(() => DecoratedAdminApi.UpdateAppLayersToReference(ids, blocked, addedLayerIdentifiers, removedLayerIdentifiers));
        }

        public TaskInfo UpgradeToThisAppLayers(IList<PvdId> ids, IList<PvdId> blocked, ImageIdentifier upgradeToThisAppLayer)
        {
            return RunRetries(() => DecoratedAdminApi.UpgradeToThisAppLayers(ids, blocked, upgradeToThisAppLayer));
        }

        public TaskInfo UpgradeToThisAppLayersReferenceCvds(IList<PvdId> ids, IList<PvdId> blocked, ImageIdentifier upgradeToThisAppLayer)
        {
            return RunRetries(() => DecoratedAdminApi.UpgradeToThisAppLayersReferenceCvds(ids, blocked, upgradeToThisAppLayer));
        }

        public TaskInfo Migrate(IList<CvdIdDomainInfoPair> migrationPairs, IList<PvdId> blocked, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers, bool downloadOnly)
        {
            return RunRetries(() => DecoratedAdminApi.Migrate(migrationPairs, blocked, biIdentifier, appLayerIdentifiers, downloadOnly));
        }

        public TaskInfo DeviceProvisioning(IList<ContainerId> ids, IList<ContainerId> blocked, ImageIdentifier biIdentifier, PolicyIdentifier policyIdentifier, DomainInfo domainInfo, int volumeId, bool downloadOnly = false)
        {
            return RunRetries(() => DecoratedAdminApi.DeviceProvisioning(ids, blocked, biIdentifier, policyIdentifier, domainInfo, volumeId, downloadOnly));
        }

        public TaskInfo BaseWithAppLayersProvisioning(IList<ContainerId> ids, IList<ContainerId> blocked, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers, PolicyIdentifier policyIdentifier, DomainInfo domainInfo, int volumeId, bool downloadOnly = false)
        {
            return RunRetries(() => DecoratedAdminApi.BaseWithAppLayersProvisioning(ids, blocked, biIdentifier, appLayerIdentifiers, policyIdentifier, domainInfo, volumeId, downloadOnly));
        }

        public TaskInfo BaseWithAppLayersAndDomainInfoProvisioning(IList<ContainerIdDomainInfoPair> devicePairs, IList<ContainerId> blocked, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers, PolicyIdentifier policyIdentifier, int volumeId, bool downloadOnly = false)
        {
            return RunRetries(() => DecoratedAdminApi.BaseWithAppLayersAndDomainInfoProvisioning(devicePairs, blocked, biIdentifier, appLayerIdentifiers, policyIdentifier, volumeId, downloadOnly));
        }

        public TaskInfo LayerGroupProvisioning(IList<ContainerId> ids, IList<ContainerId> blocked, LayerGroupId layerGroupId, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers, PolicyIdentifier policyIdentifier, DomainInfo domainInfo, int volumeId)
        {
            return RunRetries(() => DecoratedAdminApi.LayerGroupProvisioning(ids, blocked, layerGroupId, biIdentifier, appLayerIdentifiers, policyIdentifier, domainInfo, volumeId));
        }

        public AssignmentAndDriveCompatibilityValidationResult ValidateRestore(ContainerId containerId)
        {
            return RunRetries(() => DecoratedAdminApi.ValidateRestore(containerId));
        }

        public AssignmentAndDriveCompatibilityValidationResult ValidateRevert(ExtendedArchiveInfo archiveInfo, ContainerId containerId, DomainInfo domainInfo, bool systemOnly)
        {
            return RunRetries(() => DecoratedAdminApi.ValidateRevert(archiveInfo, containerId, domainInfo, systemOnly));
        }

        public AssignmentAndDriveCompatibilityValidationResult ValidateCreateReferenceCvdFromBi(ContainerId containerId, ImageIdentifier baseImageIdentifier)
        {
            return RunRetries(() => DecoratedAdminApi.ValidateCreateReferenceCvdFromBi(containerId, baseImageIdentifier));
        }

        public IList<AssignmentCompatibilityValidationResult> ValidateLayersAssignment(IList<PvdId> pvds, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedLayerIdentifiers, IList<ImageIdentifier> removedLayerIdentifiers,bool downloadOnly)
        {
            return RunRetries(() => DecoratedAdminApi.ValidateLayersAssignment(pvds, biIdentifier, addedLayerIdentifiers, removedLayerIdentifiers, downloadOnly));
        }

        public IList<AssignmentCompatibilityValidationResult> ValidateBiEnforcement(IList<PvdId> pvds)
        {
            return RunRetries(() => DecoratedAdminApi.ValidateBiEnforcement(pvds));
        }

        public IList<AssignmentCompatibilityValidationResult> ValidateBiAssignmentForDevice(IList<ContainerId> containerIds, ImageIdentifier biIdentifier, IList<ImageIdentifier> layerIdentifiers)
        {
            return RunRetries(() => DecoratedAdminApi.ValidateBiAssignmentForDevice(containerIds, biIdentifier, layerIdentifiers));
        }

        public IList<AssignmentCompatibilityValidationResult> ValidateMigration(IDictionary<PvdId, DomainInfo> migrationPairs, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers)
        {
            return RunRetries(() => DecoratedAdminApi.ValidateMigration(migrationPairs, biIdentifier, appLayerIdentifiers));
        }

        public ManagementCvdInfo GetCvdInfo(PvdId pvdId)
        {
            return RunRetries(() => DecoratedAdminApi.GetCvdInfo(pvdId));
        }

        public ManagementCvdInfo GetReferenceCvdInfo(PvdId pvdId)
        {
            return RunRetries(() => DecoratedAdminApi.GetReferenceCvdInfo(pvdId));
        }

        public ContainerInfo GetContainerInfo(ContainerId containerId)
        {
            return RunRetries(() => DecoratedAdminApi.GetContainerInfo(containerId));
        }

        public QueryPage<ContainerInfo> NextContainers(ContainerType type, PageProperties pageProperties)
        {
            return RunRetries(() => DecoratedAdminApi.NextContainers(type, pageProperties));
        }

        public QueryPage<ContainerInfo> GetContainersPageOf(ContainerType type, PageProperties pageProperties, ContainerId containerId)
        {
            return RunRetries(() => DecoratedAdminApi.GetContainersPageOf(type, pageProperties, containerId));
        }

        public IList<ContainerInfo> GetContainers(IList<ContainerId> containerIds)
        {
            return RunRetries(() => DecoratedAdminApi.GetContainers(containerIds));
        }

        public QueryPage<EventInfo> NextEvents(PageProperties pageProperties)
        {
            return RunRetries(() => DecoratedAdminApi.NextEvents(pageProperties));
        }

        public IList<EventInfo> GetEvents(IList<EventId> eventIds)
        {
            return RunRetries(() => DecoratedAdminApi.GetEvents(eventIds));
        }

        public QueryPage<ReportInfo> NextReports(PageProperties pageProperties)
        {
            return RunRetries(() => DecoratedAdminApi.NextReports(pageProperties));
        }

        public IList<ReportInfo> GetReports(IList<ReportId> reportIds)
        {
            return RunRetries(() => DecoratedAdminApi.GetReports(reportIds));
        }

        public QueryPage<ServerNode> NextServers(PageProperties properties)
        {
            return RunRetries(() => DecoratedAdminApi.NextServers(properties));
        }

        public QueryPage<GatewayServerNode> NextGatewayServers(PageProperties properties)
        {
            return RunRetries(() => DecoratedAdminApi.NextGatewayServers(properties));
        }

        public QueryPage<VolumeWithCvdCount> NextVolumes(PageProperties properties)
        {
            return RunRetries(() => DecoratedAdminApi.NextVolumes(properties));
        }

        public IList<ServerNode> GetServers(IList<long> serverIds)
        {
            return RunRetries(() => DecoratedAdminApi.GetServers(serverIds));
        }

        public IList<GatewayServerNode> GetGatewayServers(IList<long> gatewayServerIds)
        {
            return RunRetries(() => DecoratedAdminApi.GetGatewayServers(gatewayServerIds));
        }

        public int RegistGatewayServer(GatewayServerNode node)
        {
            return RunRetries(() => DecoratedAdminApi.RegistGatewayServer(node));
        }

        public bool ConfigureGatewayServer(GatewayServerNode updatedNode, out string message)
        {
            string returnedMessage = null;
            bool result = RunRetries(() => DecoratedAdminApi.ConfigureGatewayServer(updatedNode, out returnedMessage));
            message = returnedMessage;
            return result;
        }

        public IList<VolumeWithCvdCount> GetVolumes(IList<int> ids)
        {
            return RunRetries(() => DecoratedAdminApi.GetVolumes(ids));
        }

        public QueryPage<TransactionInfo> NextTransactions(PageProperties pageProperties)
        {
            return RunRetries(() => DecoratedAdminApi.NextTransactions(pageProperties));
        }

        public QueryPage<QueryProjectionsResult> GetTransactionProjections(PageProperties pageProperties)
        {
            return RunRetries(() => DecoratedAdminApi.GetTransactionProjections(pageProperties));
        }

        public QueryPage<QueryProjectionsResult> GetSubTransactionProjections(PageProperties pageProperties)
        {
            return RunRetries(() => DecoratedAdminApi.GetSubTransactionProjections(pageProperties));
        }

        public QueryPage<QueryProjectionsResult> GetAssignmentProjections(PageProperties pageProperties)
        {
            return RunRetries(() => DecoratedAdminApi.GetAssignmentProjections(pageProperties));
        }

        public QueryPage<QueryProjectionsResult> GetDisconnectInfo(PageProperties pageProperties, int hoursBack)
        {
            return RunRetries(() => DecoratedAdminApi.GetDisconnectInfo(pageProperties, hoursBack));
        }

        public QueryPage<QueryProjectionsResult> GetEventProjections(PageProperties pageProperties)
        {
            return RunRetries(() => DecoratedAdminApi.GetEventProjections(pageProperties));
        }

        public QueryPage<QueryProjectionsResult> GetContainerProjections(PageProperties pageProperties, ContainerType containerType)
        {
            return RunRetries(() => DecoratedAdminApi.GetContainerProjections(pageProperties, containerType));
        }

        public QueryPage<QueryProjectionsResult> GetCvdProjections(PageProperties pageProperties)
        {
            return RunRetries(() => DecoratedAdminApi.GetCvdProjections(pageProperties));
        }

        public IList<TransactionInfo> GetTransactions(IList<TransactionId> transactionIds)
        {
            return RunRetries(() => DecoratedAdminApi.GetTransactions(transactionIds));
        }

        public QueryPage<DriverInfo> NextDrivers(PageProperties pageProperties)
        {
            return RunRetries(() => DecoratedAdminApi.NextDrivers(pageProperties));
        }

        public DriverInfo GetDriverInfo(DriverId driverId)
        {
            return RunRetries(() => DecoratedAdminApi.GetDriverInfo(driverId));
        }

        public IList<DriverInfo> GetDrivers(IList<DriverId> driverIds)
        {
            return RunRetries(() => DecoratedAdminApi.GetDrivers(driverIds));
        }

        public QueryPage<PolicyInfo> NextPolicies(PageProperties pageProperties)
        {
            return RunRetries(() => DecoratedAdminApi.NextPolicies(pageProperties));
        }

        public IList<PolicyInfo> GetPolicies(IList<int> policyIds)
        {
            return RunRetries(() => DecoratedAdminApi.GetPolicies(policyIds));
        }

        public QueryPage<BIRulesDetailsInfo> NextBiRulesDetails(PageProperties pageProperties)
        {
            return RunRetries(() => DecoratedAdminApi.NextBiRulesDetails(pageProperties));
        }

        public IList<BIRulesDetailsInfo> GetBiRulesDetailsList(IList<BIRulesId> biRulesIds)
        {
            return RunRetries(() => DecoratedAdminApi.GetBiRulesDetailsList(biRulesIds));
        }

        public QueryPage<ManagementCvdInfo> NextPvds(PageProperties pageProperties)
        {
            return RunRetries(() => DecoratedAdminApi.NextPvds(pageProperties));
        }

        public QueryPage<CvdAppLayerInfo> NextCvdAppLayers(PageProperties pageProperties)
        {
            return RunRetries(() => DecoratedAdminApi.NextCvdAppLayers(pageProperties));
        }

        public QueryPage<UserCvdQuickSearchInfo> NextCvds(PageProperties pageProperties)
        {
            return RunRetries(() => DecoratedAdminApi.NextCvds(pageProperties));
        }

        public QueryPage<ManagementCvdInfo> NextArchivedPvds(PageProperties pageProperties)
        {
            return RunRetries(() => DecoratedAdminApi.NextArchivedPvds(pageProperties));
        }

        public QueryPage<ManagementCvdInfo> GetPvdsPageOf(PageProperties pageProperties, PvdId pvdId)
        {
            return RunRetries(() => DecoratedAdminApi.GetPvdsPageOf(pageProperties, pvdId));
        }

        public QueryPage<ManagementCvdInfo> NextReferencePvds(PageProperties pageProperties)
        {
            return RunRetries(() => DecoratedAdminApi.NextReferencePvds(pageProperties));
        }

        public QueryPage<ManagementCvdInfo> NextAllPvds(PageProperties pageProperties)
        {
            return RunRetries(() => DecoratedAdminApi.NextAllPvds(pageProperties));
        }

        public QueryPage<CvdMigrationDownloadStatusInfo> NextCvdsMigrationDownloadOnlyStatuses(PageProperties pageProperties)
        {
            return RunRetries(() => DecoratedAdminApi.NextCvdsMigrationDownloadOnlyStatuses(pageProperties));
        }

        public QueryPage<ManagementCvdInfo> GetReferencePvdsPageOf(PageProperties pageProperties, PvdId pvdId)
        {
            return RunRetries(() => DecoratedAdminApi.GetReferencePvdsPageOf(pageProperties, pvdId));
        }

        public QueryPage<ManagementCvdInfo> GetAllPvdsPageOf(PageProperties pageProperties, PvdId pvdId)
        {
            return RunRetries(() => DecoratedAdminApi.GetAllPvdsPageOf(pageProperties, pvdId));
        }

        public IList<ManagementCvdInfo> GetPvds(IList<PvdId> pvdIds)
        {
            return RunRetries(() => DecoratedAdminApi.GetPvds(pvdIds));
        }

        public IList<ManagementCvdInfo> GetReferencePvds(IList<PvdId> pvdIds)
        {
            return RunRetries(() => DecoratedAdminApi.GetReferencePvds(pvdIds));
        }

        public IList<CvdHistoryEventInfo> GetPvdHistory(PvdId pvdId, bool includeSteadyStateTransactions, bool includeDebugEvents)
        {
            return RunRetries(() => DecoratedAdminApi.GetPvdHistory(pvdId, includeSteadyStateTransactions, includeDebugEvents));
        }

        public IList<CvdHistoryEventInfo> GetReferencePvdHistory(PvdId pvdId, bool includeSteadyStateTransactions, bool includeDebugEvents)
        {
            return RunRetries(() => DecoratedAdminApi.GetReferencePvdHistory(pvdId, includeSteadyStateTransactions, includeDebugEvents));
        }

        public QueryPage<BaseImageInfo> NextBIs(PageProperties pageProperties)
        {
            return RunRetries(() => DecoratedAdminApi.NextBIs(pageProperties));
        }

        public IList<BaseImageInfo> GetBIs(IList<int> biids)
        {
            return RunRetries(() => DecoratedAdminApi.GetBIs(biids));
        }

        public QueryPage<GroupInfo> NextGroups(RoleId role, PageProperties pageProperties)
        {
            return RunRetries(() => DecoratedAdminApi.NextGroups(role, pageProperties));
        }

        public IList<GroupInfo> GetGroups(IList<GroupId> groupIds)
        {
            return RunRetries(() => DecoratedAdminApi.GetGroups(groupIds));
        }

        public QueryPage<TaskInfo> NextTasks(PageProperties pageProperties)
        {
            return RunRetries(() => DecoratedAdminApi.NextTasks(pageProperties));
        }

        public IList<TaskInfo> GetTasks(IList<TaskId> taskIds)
        {
            return RunRetries(() => DecoratedAdminApi.GetTasks(taskIds));
        }

        public LicenseInfo UpdateLicense(byte[] payload)
        {
            return RunRetries(() => DecoratedAdminApi.UpdateLicense(payload));
        }

        public LicenseInfo UpdateLicenseSerial(string serial)
        {
            return RunRetries(() => DecoratedAdminApi.UpdateLicenseSerial(serial));
        }

        public LicenseInfo UpdateRvmLicense(byte[] payload)
        {
            return RunRetries(() => DecoratedAdminApi.UpdateRvmLicense(payload));
        }

        public LicenseInfo UpdateRvmLicenseSerial(string serial)
        {
            return RunRetries(() => DecoratedAdminApi.UpdateRvmLicenseSerial(serial));
        }

        public void SetFactoryPolicy(DesktopPolicy desktopPolicy)
        {
            RunRetries(() => DecoratedAdminApi.SetFactoryPolicy(desktopPolicy));
        }

        public PolicyIdentifier AddPolicy(DesktopPolicy desktopPolicy, string name, string description)
        {
            return RunRetries(() => DecoratedAdminApi.AddPolicy(desktopPolicy, name, description));
        }

        public void UpdatePolicyInfo(PolicyIdentifier policyIdentifier, string name, string description)
        {
            RunRetries(() => DecoratedAdminApi.UpdatePolicyInfo(policyIdentifier, name, description));
        }

        public PolicyIdentifier UpdatePolicy(PolicyIdentifier policyIdentifier, DesktopPolicy desktopPolicy)
        {
            return RunRetries(() => DecoratedAdminApi.UpdatePolicy(policyIdentifier, desktopPolicy));
        }

        public BIRulesId AddBiRules(BiRules biRules, string name, string description)
        {
            return RunRetries(() => DecoratedAdminApi.AddBiRules(biRules, name, description));
        }

        public void UpdateBiRulesInfo(BIRulesId biRulesId, string name, string description)
        {
            RunRetries(() => DecoratedAdminApi.UpdateBiRulesInfo(biRulesId, name, description));
        }

        public void SetAsDefaultRules(BIRulesId biRulesId)
        {
            RunRetries(() => DecoratedAdminApi.SetAsDefaultRules(biRulesId));
        }

        public void RemoveBiRules(IList<BIRulesId> biRulesIds)
        {
            RunRetries(() => DecoratedAdminApi.RemoveBiRules(biRulesIds));
        }

        public TaskInfo TestBiRulesDraft(BIRulesId biRulesId, PvdId pvdId, ImageIdentifier baseImageIdentifier, IList<ImageIdentifier> layerIdentifiers)
        {
            return RunRetries(() => DecoratedAdminApi.TestBiRulesDraft(biRulesId, pvdId, baseImageIdentifier, layerIdentifiers));
        }

        public bool AddStaticMinimalSet(byte[] payload)
        {
            return RunRetries(() => DecoratedAdminApi.AddStaticMinimalSet(payload));
        }

        public byte[] GetStaticMinimalSetContent()
        {
            return RunRetries(() => DecoratedAdminApi.GetStaticMinimalSetContent());
        }

        public void RemoveStaticMinimalSet()
        {
            RunRetries(() => DecoratedAdminApi.RemoveStaticMinimalSet());
        }

        public bool AddDesktopInstaller(byte[] payload)
        {
            return RunRetries(() => DecoratedAdminApi.AddDesktopInstaller(payload));
        }

        public byte[] GetDesktopInstaller()
        {
            return RunRetries(() => DecoratedAdminApi.GetDesktopInstaller());
        }

        public bool AddCommonFilesList(byte[] payload)
        {
            return RunRetries(() => DecoratedAdminApi.AddCommonFilesList(payload));
        }

        public void AssignPolicy(IList<PvdId> pvdIds, PolicyIdentifier policyIdentifier)
        {
            RunRetries(() => DecoratedAdminApi.AssignPolicy(pvdIds, policyIdentifier));
        }

        public void AssignPolicyToReference(IList<PvdId> pvdIds, PolicyIdentifier policyIdentifier)
        {
            RunRetries(() => DecoratedAdminApi.AssignPolicyToReference(pvdIds, policyIdentifier));
        }

        public PolicyInfo GetPolicyInfo(PolicyIdentifier policyIdentifier)
        {
            return RunRetries(() => DecoratedAdminApi.GetPolicyInfo(policyIdentifier));
        }

        public DesktopPolicy GetPolicyContent(PolicyIdentifier policyIdentifier)
        {
            return RunRetries(() => DecoratedAdminApi.GetPolicyContent(policyIdentifier));
        }

        public IList<DesktopPolicy> GetAllPolicyContent()
        {
            return RunRetries(() => DecoratedAdminApi.GetAllPolicyContent());
        }

        public BiRules GetBiRulesContent(BIRulesId biRulesId)
        {
            return RunRetries(() => DecoratedAdminApi.GetBiRulesContent(biRulesId));
        }

        public LicenseInfo GetLicenseContent(byte[] data)
        {
            return RunRetries(() => DecoratedAdminApi.GetLicenseContent(data));
        }

        public LicenseInfo GetSerialContent(string serial)
        {
            return RunRetries(() => DecoratedAdminApi.GetSerialContent(serial));
        }

        public LicenseInfo GetLicenseInfo()
        {
            return RunRetries(() => DecoratedAdminApi.GetLicenseInfo());
        }

        public IList<BaseImageInfo> ListHighestVersionLayerHighestVersionBaseImagesPerBiidUsingUpgradeCodesFromDevice(ContainerId deviceId)
        {
            return RunRetries(() => DecoratedAdminApi.ListHighestVersionLayerHighestVersionBaseImagesPerBiidUsingUpgradeCodesFromDevice(deviceId));
        }

        public void RemovePolicies(IList<PolicyIdentifier> policyIdentifiers)
        {
            RunRetries(() => DecoratedAdminApi.RemovePolicies(policyIdentifiers));
        }

        public string GetNetworkSavingsReport()
        {
            return RunRetries(() => DecoratedAdminApi.GetNetworkSavingsReport());
        }

        public string GetCommonServerConfig()
        {
            return RunRetries(() => DecoratedAdminApi.GetCommonServerConfig());
        }

        public string GetBandwidthLimitingConfig()
        {
            return RunRetries(() => DecoratedAdminApi.GetBandwidthLimitingConfig());
        }

        public IList<RoleInfo> ListRoles(bool loadPermissions)
        {
            return RunRetries(() => DecoratedAdminApi.ListRoles(loadPermissions));
        }

        public RoleId AddRole(string name, string description)
        {
            return RunRetries(() => DecoratedAdminApi.AddRole(name, description));
        }

        public bool RemoveRole(RoleId roleId)
        {
            return RunRetries(() => DecoratedAdminApi.RemoveRole(roleId));
        }

        public void UpdateRoleInfo(RoleId roleId, string name, string description)
        {
            RunRetries(() => DecoratedAdminApi.UpdateRoleInfo(roleId, name, description));
        }

        public bool SetRolePermissions(RoleId roleId, PermissionsListInfo permissions)
        {
            return RunRetries(() => DecoratedAdminApi.SetRolePermissions(roleId, permissions));
        }

        public GroupId AddGroup(string name, RoleId roleId)
        {
            return RunRetries(() => DecoratedAdminApi.AddGroup(name, roleId));
        }

        public bool RemoveGroups(IList<GroupId> groupIds)
        {
            return RunRetries(() => DecoratedAdminApi.RemoveGroups(groupIds));
        }

        public IList<TaskInfo> RemovePvds(IList<PvdId> pvdIds)
        {
            return RunRetries(() => DecoratedAdminApi.RemovePvds(pvdIds));
        }

        public IList<TaskInfo> RemoveReferencePvds(IList<PvdId> pvdIds)
        {
            return RunRetries(() => DecoratedAdminApi.RemoveReferencePvds(pvdIds));
        }

        public void AckEvents(IList<EventId> ids, bool ack)
        {
            RunRetries(() => DecoratedAdminApi.AckEvents(ids, ack));
        }

        public DashBoardInfo DashboardStats()
        {
            return RunRetries(() => DecoratedAdminApi.DashboardStats());
        }

        public void SetLogLevel(string level)
        {
            RunRetries(() => DecoratedAdminApi.SetLogLevel(level));
        }

        public void UpdateLogParameters()
        {
            RunRetries(() => DecoratedAdminApi.UpdateLogParameters());
        }

        public void DumpServerInfo(string dumpArgs)
        {
            RunRetries(() => DecoratedAdminApi.DumpServerInfo(dumpArgs));
        }

        public void SetSslParameters(int serverId, bool useSslTransport, int serverBindPort, string findCertificateBySubjectName, string findCertificateByIssuerName)
        {
            RunRetries(() => DecoratedAdminApi.SetSslParameters(serverId, useSslTransport, serverBindPort, findCertificateBySubjectName, findCertificateByIssuerName));
        }

        public ContainerCharacteristics GetContainerCharacteristics(ContainerId containerId)
        {
            return RunRetries(() => DecoratedAdminApi.GetContainerCharacteristics(containerId));
        }

        public AgentInformation GetContainerAgentInfo(ContainerId containerId)
        {
            return RunRetries(() => DecoratedAdminApi.GetContainerAgentInfo(containerId));
        }

        public CollectionId AddCollection(string name, string description, FilterExpression filter)
        {
            return RunRetries(() => DecoratedAdminApi.AddCollection(name, description, filter));
        }

        public void UpdateCollectionInfo(CollectionId id, string name, string description, FilterExpression filterExpression)
        {
            RunRetries(() => DecoratedAdminApi.UpdateCollectionInfo(id, name, description, filterExpression));
        }

        public bool RemoveCollection(CollectionId collectionId)
        {
            return RunRetries(() => DecoratedAdminApi.RemoveCollection(collectionId));
        }

        public void AddCvdsToCollection(CollectionId collectionId, IList<PvdId> pvds)
        {
            RunRetries(() => DecoratedAdminApi.AddCvdsToCollection(collectionId, pvds));
        }

        public void RemoveCvdsFromCollection(CollectionId collectionId, IList<PvdId> pvds)
        {
            RunRetries(() => DecoratedAdminApi.RemoveCvdsFromCollection(collectionId, pvds));
        }

        public IList<CollectionInfo> ListAllCollections()
        {
            return RunRetries(() => DecoratedAdminApi.ListAllCollections());
        }

        public QueryPage<CollectionInfo> NextCollections(PageProperties pageProperties)
        {
            return RunRetries(() => DecoratedAdminApi.NextCollections(pageProperties));
        }

        public QueryPage<CollectionInfo> NextCollectionsWithCount(PageProperties pageProperties)
        {
            return RunRetries(() => DecoratedAdminApi.NextCollectionsWithCount(pageProperties));
        }

        public IList<CollectionInfo> GetCollections(IList<CollectionId> ids)
        {
            return RunRetries(() => DecoratedAdminApi.GetCollections(ids));
        }

        public IList<CollectionInfo> GetCollectionsWithCount(IList<CollectionId> ids)
        {
            return RunRetries(() => DecoratedAdminApi.GetCollectionsWithCount(ids));
        }

        public TaskInfo CaptureLayer(PvdId pvdId, int? biId, string name, string description, ImageVersion version, LayerType layerType, IList<LicenseKey> licenseKeys)
        {
            return RunRetries(() => DecoratedAdminApi.CaptureLayer(pvdId, biId, name, description, version, layerType, licenseKeys));
        }

        public BaseImageInfo GetBaseImage(string name, ImageVersion version)
        {
            return RunRetries(() => DecoratedAdminApi.GetBaseImage(name, version));
        }

        public QueryPage<ManagementCvdInfo> NextCollectionCvds(CollectionId collectionId, PageProperties pageProperties)
        {
            return RunRetries(() => DecoratedAdminApi.NextCollectionCvds(collectionId, pageProperties));
        }

        public QueryPage<ManagementCvdInfo> NextBiImageCvds(PageProperties pageProperties, int biId, LayerStatus layerStatus, bool isBaseImage)
        {
            return RunRetries(() => DecoratedAdminApi.NextBiImageCvds(pageProperties, biId, layerStatus, isBaseImage));
        }

        public QueryPage<PvdId> NextCollectionCvdIds(CollectionId collectionId, PageProperties pageProperties)
        {
            return RunRetries(() => DecoratedAdminApi.NextCollectionCvdIds(collectionId, pageProperties));
        }

        public int CountCollectionElements(CollectionId collectionId)
        {
            return RunRetries(() => DecoratedAdminApi.CountCollectionElements(collectionId));
        }

        public IList<CollectionInfo> ListCvdStaticCollections(PvdId id)
        {
            return RunRetries(() => DecoratedAdminApi.ListCvdStaticCollections(id));
        }

        public bool AssignCollectionPolicy(CollectionId collectionId, PolicyIdentifier policyIdentifier)
        {
            return RunRetries(() => DecoratedAdminApi.AssignCollectionPolicy(collectionId, policyIdentifier));
        }

        public QueryPage<AuditEventInfo> NextAuditEvents(PageProperties pageProperties)
        {
            return RunRetries(() => DecoratedAdminApi.NextAuditEvents(pageProperties));
        }

        public IList<AuditEventInfo> GetAuditEvents(IList<long> ids)
        {
            return RunRetries(() => DecoratedAdminApi.GetAuditEvents(ids));
        }

        public void AllowNetworkOperations(IList<ContainerId> containerId, bool allow)
        {
            RunRetries(() => DecoratedAdminApi.AllowNetworkOperations(containerId, allow));
        }

        public void AllowCollectionNetworkOperations(IList<CollectionId> collectionIds, bool allow)
        {
            RunRetries(() => DecoratedAdminApi.AllowCollectionNetworkOperations(collectionIds, allow));
        }

        public void DeleteEvents(IList<EventId> ids)
        {
            RunRetries(() => DecoratedAdminApi.DeleteEvents(ids));
        }

        public void DeleteEventsByFilter(FilterExpression filters)
        {
            RunRetries(() => DecoratedAdminApi.DeleteEventsByFilter(filters));
        }

        public string GetEventException(EventId id)
        {
            return RunRetries(() => DecoratedAdminApi.GetEventException(id));
        }

        public QueryPage<PvdId> NextBiPreviousVersionCvdIds(ImageIdentifier baseImageIdentifier, PageProperties pageProperties)
        {
            return RunRetries(() => DecoratedAdminApi.NextBiPreviousVersionCvdIds(baseImageIdentifier, pageProperties));
        }

        public QueryPage<PvdId> NextBiPreviousVersionReferenceCvdIds(ImageIdentifier baseImageIdentifier, PageProperties pageProperties)
        {
            return RunRetries(() => DecoratedAdminApi.NextBiPreviousVersionReferenceCvdIds(baseImageIdentifier, pageProperties));
        }

        public void UpgradePolicy(PolicyIdentifier policyIdentifier)
        {
            RunRetries(() => DecoratedAdminApi.UpgradePolicy(policyIdentifier));
        }

        public void UpgradePolicyIncludeReference(PolicyIdentifier policyIdentifier)
        {
            RunRetries(() => DecoratedAdminApi.UpgradePolicyIncludeReference(policyIdentifier));
        }

        public IList<BaseImageInfo> GetBiVersions(int biId, ImageVersion maxVersion)
        {
            return RunRetries(() => DecoratedAdminApi.GetBiVersions(biId, maxVersion));
        }

        public MiniServerStatus GetServerStatus()
        {
            return RunRetries(() => DecoratedAdminApi.GetServerStatus());
        }

        public WorkTasks GetRunningCvdTask(PvdId pvdId)
        {
            return RunRetries(() => DecoratedAdminApi.GetRunningCvdTask(pvdId));
        }

        public IList<PolicyInfo> GetPolicyVersions(int policyId, ImageVersion maxVersion)
        {
            return RunRetries(() => DecoratedAdminApi.GetPolicyVersions(policyId, maxVersion));
        }

        public ImageVersion GetLatestPolicyVersion(int policyId)
        {
            return RunRetries(() => DecoratedAdminApi.GetLatestPolicyVersion(policyId));
        }

        public void WakeUpContainer(IList<ContainerId> containerIds, bool resetUploadCounter)
        {
            RunRetries(() => DecoratedAdminApi.WakeUpContainer(containerIds, resetUploadCounter));
        }

        public void RebuildLocalCache(IList<ContainerId> containerIds)
        {
            RunRetries(() => DecoratedAdminApi.RebuildLocalCache(containerIds));
        }

        public void WakeUpCollection(IList<CollectionId> collectionIds, bool resetUploadCounter)
        {
            RunRetries(() => DecoratedAdminApi.WakeUpCollection(collectionIds, resetUploadCounter));
        }

        public IList<SubTransactionInfo> NextSubTransactions(TransactionId aggregated, PageProperties pageProperties)
        {
            return RunRetries(() => DecoratedAdminApi.NextSubTransactions(aggregated, pageProperties));
        }

        public IList<SubTransactionInfo> ListPvdSubTransactions(PvdId pvdId)
        {
            return RunRetries(() => DecoratedAdminApi.ListPvdSubTransactions(pvdId));
        }

        public PermissionsListInfo GetPermissions()
        {
            return RunRetries(() => DecoratedAdminApi.GetPermissions());
        }

        public TaskInfo EnforceAllLayers(IList<PvdId> ids, IList<PvdId> blocked, bool mCleanup)
        {
            return RunRetries(() => DecoratedAdminApi.EnforceAllLayers(ids, blocked, mCleanup));
        }

        public TaskInfo EnforceBaseImageToReference(IList<PvdId> pvdIds, bool mCleanup, IList<PvdId> blocked)
        {
            return RunRetries(() => DecoratedAdminApi.EnforceBaseImageToReference(pvdIds, mCleanup, blocked));
        }

        public Version GetServerVersion()
        {
            return RunRetries(() => DecoratedAdminApi.GetServerVersion());
        }

        public MachineInventory GetCvdMachineInventory(PvdId pvdId)
        {
            return RunRetries(() => DecoratedAdminApi.GetCvdMachineInventory(pvdId));
        }

        public MachineInventory GetBiMachineInventory(ImageIdentifier biId)
        {
            return RunRetries(() => DecoratedAdminApi.GetBiMachineInventory(biId));
        }

        public byte[] CvdProgramFileInventoryReport(IList<PvdId> cvdIds, IList<CollectionId> collectionIds)
        {
            return RunRetries(() => DecoratedAdminApi.CvdProgramFileInventoryReport(cvdIds, collectionIds));
        }

        public byte[] ProgramFileCvdDiff(ImageIdentifier biId, IList<ImageIdentifier> addedAppLayers, IList<ImageIdentifier> removedAppLayers, IList<PvdId> cvdIds, IList<CollectionId> collectionIds, bool enforce, bool mCleanup, bool plain)
        {
            return RunRetries(() => DecoratedAdminApi.ProgramFileCvdDiff(biId, addedAppLayers, removedAppLayers, cvdIds, collectionIds, enforce, mCleanup, plain));
        }

        public byte[] ProgramFileDeviceDiff(ImageIdentifier biId, IList<ImageIdentifier> addedAppLayers, IList<ImageIdentifier> removedAppLayers, IList<ContainerId> deviceIds)
        {
            return RunRetries(() => DecoratedAdminApi.ProgramFileDeviceDiff(biId, addedAppLayers, removedAppLayers, deviceIds));
        }

        public byte[] ProgramFileBiDiff(ImageIdentifier biId, IList<ImageIdentifier> biIds)
        {
            return RunRetries(() => DecoratedAdminApi.ProgramFileBiDiff(biId, biIds));
        }

        public byte[] PlainProgramFileBiDiff(ImageIdentifier biId, IList<ImageIdentifier> biIds)
        {
            return RunRetries(() => DecoratedAdminApi.PlainProgramFileBiDiff(biId, biIds));
        }

        public IList<ExtendedArchiveInfo> GetCvdArchives(PvdId pvdId)
        {
            return RunRetries(() => DecoratedAdminApi.GetCvdArchives(pvdId));
        }

        public TaskInfo RevertCvd(PvdId pvdId, ExtendedArchiveInfo archiveInfo, DomainInfo domainInfo, bool systemOnly, bool allowDecrypted)
        {
            return RunRetries(() => DecoratedAdminApi.RevertCvd(pvdId, archiveInfo, domainInfo, systemOnly, allowDecrypted));
        }

        public DesktopPolicy GetFactoryPolicyContent()
        {
            return RunRetries(() => DecoratedAdminApi.GetFactoryPolicyContent());
        }

        public int CountBaseImagePvds(int baseImageId)
        {
            return RunRetries(() => DecoratedAdminApi.CountBaseImagePvds(baseImageId));
        }

        public IList<BaseImageInfo> GetBiVersionsByName(string name)
        {
            return RunRetries(() => DecoratedAdminApi.GetBiVersionsByName(name));
        }

        public bool ChangeCollections(PvdId pvdId, IList<CollectionId> collectionsRemovedFrom, IList<CollectionId> collectionsAddedTo)
        {
            return RunRetries(() => DecoratedAdminApi.ChangeCollections(pvdId, collectionsRemovedFrom, collectionsAddedTo));
        }

        public void CancelPendingLayers(IList<PvdId> pvdIdList)
        {
            RunRetries(() => DecoratedAdminApi.CancelPendingLayers(pvdIdList));
        }

        public QueryPage<AssignmentInfo> NextAssignments(PageProperties properties)
        {
            return RunRetries(() => DecoratedAdminApi.NextAssignments(properties));
        }

        public QueryPage<AssignmentInfo> NextCollectionAssignments(PageProperties properties, int collectionId)
        {
            return RunRetries(() => DecoratedAdminApi.NextCollectionAssignments(properties, collectionId));
        }

        public QueryPage<AssignmentInfo> GetAssignmentsPageOf(PageProperties properties, long id)
        {
            return RunRetries(() => DecoratedAdminApi.GetAssignmentsPageOf(properties, id));
        }

        public IList<AssignmentInfo> GetAssignments(IList<long> assignmentIds)
        {
            return RunRetries(() => DecoratedAdminApi.GetAssignments(assignmentIds));
        }

        public AssignmentAndDriveCompatibilityValidationResult ValidateRebase(ContainerId containerId, PvdId pvdId, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedAppLayers, IList<ImageIdentifier> removedAppLayers, DomainInfo domainInfo)
        {
            return RunRetries(() => DecoratedAdminApi.ValidateRebase(containerId, pvdId, biIdentifier, addedAppLayers, removedAppLayers, domainInfo));
        }

        public AssignmentAndDriveCompatibilityValidationResult ValidateBiLessRebaseUOnly(ContainerId containerId, PvdId pvdId, DomainInfo domainInfo)
        {
            return RunRetries(() => DecoratedAdminApi.ValidateBiLessRebaseUOnly(containerId, pvdId, domainInfo));
        }

        public void EnableBranchReflector(IList<ContainerId> containerIds, bool enabled)
        {
            RunRetries(() => DecoratedAdminApi.EnableBranchReflector(containerIds, enabled));
        }

        public void PauseBranchReflector(IList<ContainerId> containerIds, bool paused)
        {
            RunRetries(() => DecoratedAdminApi.PauseBranchReflector(containerIds, paused));
        }

        public void ConfigureBranchReflector(ContainerId containerId, int maxConnections, int cacheSizeInGb, string[] subnets, string cacheDrive)
        {
            RunRetries(() => DecoratedAdminApi.ConfigureBranchReflector(containerId, maxConnections, cacheSizeInGb, subnets, cacheDrive));
        }

        public void SetMaxConnections(int serverId, int connections)
        {
            RunRetries(() => DecoratedAdminApi.SetMaxConnections(serverId, connections));
        }

        public void AddVolume(string name, string path, string description)
        {
            RunRetries(() => DecoratedAdminApi.AddVolume(name, path, description));
        }

        public IList<EventId> ImportVolume(string volumeName, string volumePath, string volumeDesciption, PolicyIdentifier uploadPolicyId)
        {
            return RunRetries(() => DecoratedAdminApi.ImportVolume(volumeName, volumePath, volumeDesciption, uploadPolicyId));
        }

        public void ExportVolume(int volumeId)
        {
            RunRetries(() => DecoratedAdminApi.ExportVolume(volumeId));
        }

        public TaskInfo CloneLayers(int volumeId, IList<ImageIdentifier> layers)
        {
            return RunRetries(() => DecoratedAdminApi.CloneLayers(volumeId, layers));
        }

        public TaskInfo ImportSystemSettings(string importToolIp, int importToolPort)
        {
            return RunRetries(() => DecoratedAdminApi.ImportSystemSettings(importToolIp, importToolPort));
        }

        public TaskInfo ExportSystemSettings(string exportToolIp, int exportToolPort)
        {
            return RunRetries(() => DecoratedAdminApi.ExportSystemSettings(exportToolIp, exportToolPort));
        }

        public void UpdateVolumeInfo(int id, string name, string path, string description)
        {
            RunRetries(() => DecoratedAdminApi.UpdateVolumeInfo(id, name, path, description));
        }

        public void MountVolumes(IList<int> id)
        {
            RunRetries(() => DecoratedAdminApi.MountVolumes(id));
        }

        public void SetVolumeUserState(IList<int> volumeIds, VolumeUserState state)
        {
            RunRetries(() => DecoratedAdminApi.SetVolumeUserState(volumeIds, state));
        }

        public IList<ValidationProblem> ValidateForceRemoveVolume(int volumeId)
        {
            return RunRetries(() => DecoratedAdminApi.ValidateForceRemoveVolume(volumeId));
        }

        public TaskInfo ForceRemoveVolume(int volumeId)
        {
            return RunRetries(() => DecoratedAdminApi.ForceRemoveVolume(volumeId));
        }

        public void UnmountVolumes(IList<int> volumeIds)
        {
            RunRetries(() => DecoratedAdminApi.UnmountVolumes(volumeIds));
        }

        public void ForceUnmountVolumes(IList<int> volumeIds)
        {
            RunRetries(() => DecoratedAdminApi.ForceUnmountVolumes(volumeIds));
        }

        public void StartStopServer(IList<int> serverId, bool start)
        {
            RunRetries(() => DecoratedAdminApi.StartStopServer(serverId, start));
        }

        public void RemoveServers(IList<int> serverIds)
        {
            RunRetries(() => DecoratedAdminApi.RemoveServers(serverIds));
        }

        public void RemoveGatewayServers(IList<int> gatewayServerIds)
        {
            RunRetries(() => DecoratedAdminApi.RemoveGatewayServers(gatewayServerIds));
        }

        public void UpdateGatewayStatus(GatewayServerNode node)
        {
            RunRetries(() => DecoratedAdminApi.UpdateGatewayStatus(node));
        }

        public string GetConfigParam(string key)
        {
            return RunRetries(() => DecoratedAdminApi.GetConfigParam(key));
        }

        public Dictionary<string, string> GetConfigParams()
        {
            return RunRetries(() => DecoratedAdminApi.GetConfigParams());
        }

        public Dictionary<string, string> GetConfigParamsByGroup(string group)
        {
            return RunRetries(() => DecoratedAdminApi.GetConfigParamsByGroup(group));
        }

        public IList<ValidationProblem> SetConfigParams(Dictionary<string, string> configParams)
        {
            return RunRetries(() => DecoratedAdminApi.SetConfigParams(configParams));
        }

        public IList<ValidationProblem> ValidateDomainCredentials(string user, string password)
        {
            return RunRetries(() => DecoratedAdminApi.ValidateDomainCredentials(user, password));
        }

        public IList<WorkQueueEntityInfo> ListWorkQueueEntities()
        {
            return RunRetries(() => DecoratedAdminApi.ListWorkQueueEntities());
        }

        public AdData ListAdData()
        {
            return RunRetries(() => DecoratedAdminApi.ListAdData());
        }

        public IList<AdGroupInfo> ListAdGroups(ContainerId containerId)
        {
            return RunRetries(() => DecoratedAdminApi.ListAdGroups(containerId));
        }

        public IList<TaskInfo> RemoveVolumes(IList<int> ids)
        {
            return RunRetries(() => DecoratedAdminApi.RemoveVolumes(ids));
        }

        public TaskInfo MoveCvdVolume(IList<PvdId> pvds, int volumeId)
        {
            return RunRetries(() => DecoratedAdminApi.MoveCvdVolume(pvds, volumeId));
        }

        public TaskInfo ArchiveCvd(IList<PvdId> cvdIds)
        {
            return RunRetries(() => DecoratedAdminApi.ArchiveCvd(cvdIds));
        }

        public TaskInfo ArchiveReferenceCvd(IList<PvdId> cvdIds)
        {
            return RunRetries(() => DecoratedAdminApi.ArchiveReferenceCvd(cvdIds));
        }

        public TaskInfo CreateReferenceCvdFromBi(ImageIdentifier baseImageIdentifier, ContainerId containerId, PolicyIdentifier policyIdentifier)
        {
            return RunRetries(() => DecoratedAdminApi.CreateReferenceCvdFromBi(baseImageIdentifier, containerId, policyIdentifier));
        }

        public void RestartContainers(IList<ContainerId> containerIds)
        {
            RunRetries(() => DecoratedAdminApi.RestartContainers(containerIds));
        }

        public void RestartCollection(IList<CollectionId> collectionIds)
        {
            RunRetries(() => DecoratedAdminApi.RestartCollection(collectionIds));
        }

        public byte[] GetReportContent(ReportId reportId, ReportFormat reportFormat)
        {
            return RunRetries(() => DecoratedAdminApi.GetReportContent(reportId, reportFormat));
        }

        public ReportData GetReportData(ReportId reportId)
        {
            return RunRetries(() => DecoratedAdminApi.GetReportData(reportId));
        }

        public ReportId GenerateModuleReport(string name, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedLayerIdentifiers, IList<ImageIdentifier> removedLayerIdentifiers, IList<PvdId> pvdIds, IList<CollectionId> collectionIds)
        {
            return RunRetries(() => DecoratedAdminApi.GenerateModuleReport(name, biIdentifier, addedLayerIdentifiers, removedLayerIdentifiers, pvdIds, collectionIds));
        }

        public ReportId GenerateDeviceHardwareReport(string reportName, IList<PvdId> pvdIds, IList<CollectionId> collectionIds)
        {
            return RunRetries(() => DecoratedAdminApi.GenerateDeviceHardwareReport(reportName, pvdIds, collectionIds));
        }

        public ReportId GenerateServerStorageReport(string name, IList<int> volumeIds)
        {
            return RunRetries(() => DecoratedAdminApi.GenerateServerStorageReport(name, volumeIds));
        }

        public ReportId GenerateProgramFileCvdDiffReport(string reportName, ImageIdentifier biId, IList<ImageIdentifier> addedLayerIdentifiers, IList<ImageIdentifier> removedLayerIdentifiers, IList<PvdId> cvdIds, IList<CollectionId> collectionIds)
        {
            return RunRetries(() => DecoratedAdminApi.GenerateProgramFileCvdDiffReport(reportName, biId, addedLayerIdentifiers, removedLayerIdentifiers, cvdIds, collectionIds));
        }

        public ReportId GenerateCvdIntegrityReport(string reportName, PvdId cvdId, CvdIntegrityMode integrityMode)
        {
            return RunRetries(() => DecoratedAdminApi.GenerateCvdIntegrityReport(reportName, cvdId, integrityMode));
        }

        public ScheduleResult GenerateWebCvdIntegrityReport(string reportName, PvdId cvdId, CvdIntegrityMode integrityMode)
        {
            return RunRetries(() => DecoratedAdminApi.GenerateWebCvdIntegrityReport(reportName, cvdId, integrityMode));
        }

        public ReportId GenerateLayerIntegrityReport(string reportName, ImageIdentifier layerId, int volumeId)
        {
            return RunRetries(() => DecoratedAdminApi.GenerateLayerIntegrityReport(reportName, layerId, volumeId));
        }

        public ReportId GenerateSystemTemplateReport(string reportName, Guid templateGuid)
        {
            return RunRetries(() => DecoratedAdminApi.GenerateSystemTemplateReport(reportName, templateGuid));
        }

        public void DeleteReports(IList<ReportId> reportsId)
        {
            RunRetries(() => DecoratedAdminApi.DeleteReports(reportsId));
        }

        public string PrepareForCvdFixMode(PvdId cvdId)
        {
            return RunRetries(() => DecoratedAdminApi.PrepareForCvdFixMode(cvdId));
        }

        public void FinishCvdFixMode(PvdId cvdId, bool leaveSuspended, IList<Signature> dataSignatures, IList<Signature> metaSignatures)
        {
            RunRetries(() => DecoratedAdminApi.FinishCvdFixMode(cvdId, leaveSuspended, dataSignatures, metaSignatures));
        }

        public void FinishLayerFixMode(ImageIdentifier imageIdentifier, IList<Signature> dataSignatures, IList<Signature> metaSignatures)
        {
            RunRetries(() => DecoratedAdminApi.FinishLayerFixMode(imageIdentifier, dataSignatures, metaSignatures));
        }

        public void UpdateCvdComment(PvdId cvdId, string comment)
        {
            RunRetries(() => DecoratedAdminApi.UpdateCvdComment(cvdId, comment));
        }

        public TaskInfo CollectSysReports(IList<ContainerId> containerIds, SysreportCollectionInfo sysreportCollectionInfo)
        {
            return RunRetries(() => DecoratedAdminApi.CollectSysReports(containerIds, sysreportCollectionInfo));
        }

        public TaskInfo CollectServerSysReport(int serverId, SysreportCollectionInfo sysreportCollectionInfo)
        {
            return RunRetries(() => DecoratedAdminApi.CollectServerSysReport(serverId, sysreportCollectionInfo));
        }

        public TaskInfo ImportDrivers(string path, FolderId folderId, bool keepFolderStructure)
        {
            return RunRetries(() => DecoratedAdminApi.ImportDrivers(path, folderId, keepFolderStructure));
        }

        public void ValidateFolderName(string name, FolderId parentFolder)
        {
            RunRetries(() => DecoratedAdminApi.ValidateFolderName(name, parentFolder));
        }

        public FolderId AddFolder(string name, FolderId parentFolder)
        {
            return RunRetries(() => DecoratedAdminApi.AddFolder(name, parentFolder));
        }

        public bool RemoveFolder(FolderId folderId)
        {
            return RunRetries(() => DecoratedAdminApi.RemoveFolder(folderId));
        }

        public void RenameFolder(FolderId folderId, string name)
        {
            RunRetries(() => DecoratedAdminApi.RenameFolder(folderId, name));
        }

        public IList<FolderInfo> ListAllFolders()
        {
            return RunRetries(() => DecoratedAdminApi.ListAllFolders());
        }

        public IList<FolderInfo> ListFolders(FolderId folderId)
        {
            return RunRetries(() => DecoratedAdminApi.ListFolders(folderId));
        }

        public IList<FolderInfo> ListProfileFolders(ProfileId profileId)
        {
            return RunRetries(() => DecoratedAdminApi.ListProfileFolders(profileId));
        }

        public void AddDriversToFolder(FolderId folderId, IList<DriverId> drivers)
        {
            RunRetries(() => DecoratedAdminApi.AddDriversToFolder(folderId, drivers));
        }

        public void RemoveDriversFromFolder(FolderId folderId, IList<DriverId> drivers)
        {
            RunRetries(() => DecoratedAdminApi.RemoveDriversFromFolder(folderId, drivers));
        }

        public QueryPage<DriverInfo> NextFolderDrivers(FolderId folderId, PageProperties pageProperties)
        {
            return RunRetries(() => DecoratedAdminApi.NextFolderDrivers(folderId, pageProperties));
        }

        public void DeleteDrivers(IList<DriverId> ids)
        {
            RunRetries(() => DecoratedAdminApi.DeleteDrivers(ids));
        }

        public QueryPage<ProfileInfo> NextProfiles(PageProperties pageProperties)
        {
            return RunRetries(() => DecoratedAdminApi.NextProfiles(pageProperties));
        }

        public IList<ProfileInfo> GetProfiles(IList<ProfileId> profileIds)
        {
            return RunRetries(() => DecoratedAdminApi.GetProfiles(profileIds));
        }

        public ProfileId AddProfile(string name, string description, FilterExpression filterExpression, IList<FolderId> folderIds)
        {
            return RunRetries(() => DecoratedAdminApi.AddProfile(name, description, filterExpression, folderIds));
        }

        public void UpdateProfileInfo(ProfileId profileId, string name, string description)
        {
            RunRetries(() => DecoratedAdminApi.UpdateProfileInfo(profileId, name, description));
        }

        public void UpdateProfileFolders(ProfileId profileId, IList<FolderId> folderIds)
        {
            RunRetries(() => DecoratedAdminApi.UpdateProfileFolders(profileId, folderIds));
        }

        public void UpdateProfileFilter(ProfileId profileId, FilterExpression filterExpression)
        {
            RunRetries(() => DecoratedAdminApi.UpdateProfileFilter(profileId, filterExpression));
        }

        public void RemoveProfiles(IList<ProfileId> profileIds)
        {
            RunRetries(() => DecoratedAdminApi.RemoveProfiles(profileIds));
        }

        public void RemoveProfileByName(string porfileName)
        {
            RunRetries(() => DecoratedAdminApi.RemoveProfileByName(porfileName));
        }

        public void CancelTasks(IList<TaskId> taskIds)
        {
            RunRetries(() => DecoratedAdminApi.CancelTasks(taskIds));
        }

        public void PauseTasks(IList<TaskId> taskIds)
        {
            RunRetries(() => DecoratedAdminApi.PauseTasks(taskIds));
        }

        public void ResumeTasks(IList<TaskId> taskIds)
        {
            RunRetries(() => DecoratedAdminApi.ResumeTasks(taskIds));
        }

        public TaskInfo MoveServiceFiles(int volumeId)
        {
            return RunRetries(() => DecoratedAdminApi.MoveServiceFiles(volumeId));
        }

        public void MoveSis2Data(int serverId, string newVolume)
        {
            RunRetries(() => DecoratedAdminApi.MoveSis2Data(serverId, newVolume));
        }

        public void CancelLayerAssignments(IList<long> assignmentIds)
        {
            RunRetries(() => DecoratedAdminApi.CancelLayerAssignments(assignmentIds));
        }

        public ContainerDriverInfo GetContainerProfileInfo(ContainerId containerId)
        {
            return RunRetries(() => DecoratedAdminApi.GetContainerProfileInfo(containerId));
        }

        public void SetDriverEnabled(IList<DriverId> driverIds, bool enabled)
        {
            RunRetries(() => DecoratedAdminApi.SetDriverEnabled(driverIds, enabled));
        }

        public void SetDriverLibrary(IList<PvdId> pvdIds)
        {
            RunRetries(() => DecoratedAdminApi.SetDriverLibrary(pvdIds));
        }

        public CollectionsAssignmentValidationResut ValidateSetCollectionDriverLibrary(IList<CollectionId> collectionIds)
        {
            return RunRetries(() => DecoratedAdminApi.ValidateSetCollectionDriverLibrary(collectionIds));
        }

        public CollectionsAssignmentValidationResut ValidateCollectionMigration(IList<CollectionId> collectionIds, DomainInfo domainInfo, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers)
        {
            return RunRetries(() => DecoratedAdminApi.ValidateCollectionMigration(collectionIds, domainInfo, biIdentifier, appLayerIdentifiers));
        }

        public CollectionsAssignmentValidationResut ValidateEnforceAllCollectionLayers(IList<CollectionId> collectionIds)
        {
            return RunRetries(() => DecoratedAdminApi.ValidateEnforceAllCollectionLayers(collectionIds));
        }

        public CollectionsAssignmentValidationResut ValidateCollectionBiAssignment(IList<CollectionId> collectionIds, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedLayerIdentifiers, IList<ImageIdentifier> removedLayerIdentifiers, bool downloadOnly)
        {
            return RunRetries(() => DecoratedAdminApi.ValidateCollectionBiAssignment(collectionIds, biIdentifier, addedLayerIdentifiers, removedLayerIdentifiers, downloadOnly));
        }

        public void SetDriverLibraryForReference(IList<PvdId> pvdIds)
        {
            RunRetries(() => DecoratedAdminApi.SetDriverLibraryForReference(pvdIds));
        }

        public IList<AssignmentCompatibilityValidationResult> ValidateSetDriverLibrary(IList<PvdId> pvdIds)
        {
            return RunRetries(() => DecoratedAdminApi.ValidateSetDriverLibrary(pvdIds));
        }

        public void AllowWebAccess(IList<PvdId> pvdIds, bool isAllowed)
        {
            RunRetries(() => DecoratedAdminApi.AllowWebAccess(pvdIds, isAllowed));
        }

        public TaskInfo ApplyMigrationTask(TaskId taskId, bool onlyCompleted)
        {
            return RunRetries(() => DecoratedAdminApi.ApplyMigrationTask(taskId, onlyCompleted));
        }

        public TaskInfo ApplyProvisionTask(TaskId taskId, bool onlyCompleted)
        {
            return RunRetries(() => DecoratedAdminApi.ApplyProvisionTask(taskId, onlyCompleted));
        }

        public TaskInfo ApplyMigrationAssignment(IList<long> ids, bool onlyCompleted)
        {
            return RunRetries(() => DecoratedAdminApi.ApplyMigrationAssignment(ids, onlyCompleted));
        }

        public TaskInfo ApplyProvisioningAssignment(IList<long> ids, bool onlyCompleted)
        {
            return RunRetries(() => DecoratedAdminApi.ApplyProvisioningAssignment(ids, onlyCompleted));
        }

        public TaskInfo ApplyLayerDownloadTask(TaskId taskId, bool onlyCompleted)
        {
            return RunRetries(() => DecoratedAdminApi.ApplyLayerDownloadTask(taskId, onlyCompleted));
        }

        public IList<TaskInfo> ApplyLayerDownloadAssignment(IList<long> ids, bool onlyCompleted)
        {
            return RunRetries(() => DecoratedAdminApi.ApplyLayerDownloadAssignment(ids, onlyCompleted));
        }

        public IList<CvdUserBinding> ListCvdUsers(PvdId cvdId)
        {
            return RunRetries(() => DecoratedAdminApi.ListCvdUsers(cvdId));
        }

        public void UpdateCvdUser(PvdId cvdId, CvdUserBinding updatedBinding)
        {
            RunRetries(() => DecoratedAdminApi.UpdateCvdUser(cvdId, updatedBinding));
        }

        public TaskInfo BiLessRebase(ContainerId containerId, PvdId pvdId, DomainInfo domainInfo, bool allowDecrypted)
        {
            return RunRetries(() => DecoratedAdminApi.BiLessRebase(containerId, pvdId, domainInfo, allowDecrypted));
        }

        public AssignmentCompatibilityValidationResult ValidateCaptureLayer(ContainerId containerId, LayerType layerType)
        {
            return RunRetries(() => DecoratedAdminApi.ValidateCaptureLayer(containerId, layerType));
        }

        public int UsmtStartImport()
        {
            return RunRetries(() => DecoratedAdminApi.UsmtStartImport());
        }

        public int UsmtOpenFile(int sessionId, string path, byte[] data, bool isLast)
        {
            return RunRetries(() => DecoratedAdminApi.UsmtOpenFile(sessionId, path, data, isLast));
        }

        public void UsmtTransferFileData(int sessionId, int fileId, byte[] data, bool isLast)
        {
            RunRetries(() => DecoratedAdminApi.UsmtTransferFileData(sessionId, fileId, data, isLast));
        }

        public void UsmtFinishImport(int sessionId)
        {
            RunRetries(() => DecoratedAdminApi.UsmtFinishImport(sessionId));
        }

        public void UsmtCancelImport(int sessionId)
        {
            RunRetries(() => DecoratedAdminApi.UsmtCancelImport(sessionId));
        }

        public UsmtInfo GetUsmtInfo(OSVersion osVersion)
        {
            return RunRetries(() => DecoratedAdminApi.GetUsmtInfo(osVersion));
        }

        public string GetUsmtFolderPath(OSVersion osVersion)
        {
            return RunRetries(() => DecoratedAdminApi.GetUsmtFolderPath(osVersion));
        }

        public AssignmentAndDriveCompatibilityValidationResult ValidateBiLessRebase(ContainerId containerId, PvdId pvdId, DomainInfo domainInfo)
        {
            return RunRetries(() => DecoratedAdminApi.ValidateBiLessRebase(containerId, pvdId, domainInfo));
        }

        public IList<LicenseKey> GetBiLicenseKeys(ImageIdentifier biIdentifier)
        {
            return RunRetries(() => DecoratedAdminApi.GetBiLicenseKeys(biIdentifier));
        }

        public void SetBiLicenseKeys(ImageIdentifier biIdentifier, IList<LicenseKey> changedKeys)
        {
            RunRetries(() => DecoratedAdminApi.SetBiLicenseKeys(biIdentifier, changedKeys));
        }

        public string[] GetBranchReflectorSubnets(ContainerId containerId)
        {
            return RunRetries(() => DecoratedAdminApi.GetBranchReflectorSubnets(containerId));
        }

        public IList<ContainerInfo> GetPotentialBranchReflectors(ContainerId deviceId)
        {
            return RunRetries(() => DecoratedAdminApi.GetPotentialBranchReflectors(deviceId));
        }

        public IList<AssignmentCompatibilityValidationResult> ValidateDeviceProvisioning(IList<ContainerId> containerIds, ImageIdentifier imageIdentifier, DomainInfo domainInfo)
        {
            return RunRetries(() => DecoratedAdminApi.ValidateDeviceProvisioning(containerIds, imageIdentifier, domainInfo));
        }

        public IList<AssignmentCompatibilityValidationResult> ValidateBiWithAppLayersProvisioning(IList<ContainerId> containerIds, ImageIdentifier imageIdentifier, IList<ImageIdentifier> appLayerIdentifiers, DomainInfo domainInfo)
        {
            return RunRetries(() => DecoratedAdminApi.ValidateBiWithAppLayersProvisioning(containerIds, imageIdentifier, appLayerIdentifiers, domainInfo));
        }

        public IList<AssignmentCompatibilityValidationResult> ValidateBiWithAppLayersAndDomainInfoProvisioning(IList<ContainerIdDomainInfoPair> devicePairs, ImageIdentifier imageIdentifier, IList<ImageIdentifier> appLayerIdentifiers)
        {
            return RunRetries(() => DecoratedAdminApi.ValidateBiWithAppLayersAndDomainInfoProvisioning(devicePairs, imageIdentifier, appLayerIdentifiers));
        }

        public IList<AssignmentCompatibilityValidationResult> ValidateLayerGroupProvisioning(IList<ContainerId> containerIds, LayerGroupId layerGroupId, ImageIdentifier imageIdentifier, IList<ImageIdentifier> appLayerIdentifiers, DomainInfo domainInfo)
        {
            return RunRetries(() => DecoratedAdminApi.ValidateLayerGroupProvisioning(containerIds, layerGroupId, imageIdentifier, appLayerIdentifiers, domainInfo));
        }

        public AssignmentAndDriveCompatibilityValidationResult ValidateForceUploadPendingAssignmentDevice(ContainerId deviceId, PvdId cvdId)
        {
            return RunRetries(() => DecoratedAdminApi.ValidateForceUploadPendingAssignmentDevice(deviceId, cvdId));
        }

        public TaskInfo ForceUploadPendingAssignmentDevice(ContainerId deviceId, PvdId cvdId)
        {
            return RunRetries(() => DecoratedAdminApi.ForceUploadPendingAssignmentDevice(deviceId, cvdId));
        }

        public IList<BaseImageInfo> GetAppLayers(PvdId cvdId)
        {
            return RunRetries(() => DecoratedAdminApi.GetAppLayers(cvdId));
        }

        public IList<BaseImageInfo> GetAllEligibleAppLayers()
        {
            return RunRetries(() => DecoratedAdminApi.GetAllEligibleAppLayers());
        }

        public IList<BaseImageInfo> GetAppLayersForCvds(IList<PvdId> cvdIds)
        {
            return RunRetries(() => DecoratedAdminApi.GetAppLayersForCvds(cvdIds));
        }

        public IList<TimelineInfo> GetTimelineForCvd(PvdId cvdId, DateTime startTime, DateTime endTime)
        {
            return RunRetries(() => DecoratedAdminApi.GetTimelineForCvd(cvdId, startTime, endTime));
        }

        public IList<UserCvdQuickSearchInfo> HandleUserCvdQuickSearch(string userInput, int maxNumOfUsers, int maxNumOfCvdsPerUser)
        {
            return RunRetries(() => DecoratedAdminApi.HandleUserCvdQuickSearch(userInput, maxNumOfUsers, maxNumOfCvdsPerUser));
        }

        public AssignmentCompatibilityValidationResult ValidateStartAppLayerCapture(ContainerId deviceId)
        {
            return RunRetries(() => DecoratedAdminApi.ValidateStartAppLayerCapture(deviceId));
        }

        public TaskInfo StartAppLayerCapture(ContainerId containerId, PolicyIdentifier policyId, int volumeId)
        {
            return RunRetries(() => DecoratedAdminApi.StartAppLayerCapture(containerId, policyId, volumeId));
        }

        public IList<ManagementCvdInfo> GetAssociatedCvds(TaskId taskId)
        {
            return RunRetries(() => DecoratedAdminApi.GetAssociatedCvds(taskId));
        }

        public bool ValidateCvdCouldBeFinalized(PvdId referenceCvd)
        {
            return RunRetries(() => DecoratedAdminApi.ValidateCvdCouldBeFinalized(referenceCvd));
        }

        public IList<BaseImageAssignedInfo> GetBiAssignedStatus(IList<PvdId> cvdIds)
        {
            return RunRetries(() => DecoratedAdminApi.GetBiAssignedStatus(cvdIds));
        }

        public IList<BaseImageInfo> GetAppLayersWithAssignStatusForCvds(IList<PvdId> cvdIds)
        {
            return RunRetries(() => DecoratedAdminApi.GetAppLayersWithAssignStatusForCvds(cvdIds));
        }

        public IList<BaseImageInfo> GetAppLayersWithAssignStatusForCollections(IList<CollectionId> collectionIds)
        {
            return RunRetries(() => DecoratedAdminApi.GetAppLayersWithAssignStatusForCollections(collectionIds));
        }

        public IQueryPage<AlarmInfo> NextAlarms(PageProperties pageProperties)
        {
            return RunRetries(() => DecoratedAdminApi.NextAlarms(pageProperties));
        }

        public IList<AlarmInfo> GetAlarms(IList<AlarmId> alarmIds)
        {
            return RunRetries(() => DecoratedAdminApi.GetAlarms(alarmIds));
        }

        public AlarmInfo GetCvdAlarm(PvdId pvdId)
        {
            return RunRetries(() => DecoratedAdminApi.GetCvdAlarm(pvdId));
        }

        public AlarmInfo GetAlarmInfo(AlarmId alarmId)
        {
            return RunRetries(() => DecoratedAdminApi.GetAlarmInfo(alarmId));
        }

        public IList<ManagementCvdInfo> GetProblematicCvds(IList<PvdId> pvdIds)
        {
            return RunRetries(() => DecoratedAdminApi.GetProblematicCvds(pvdIds));
        }

        public QueryPage<ManagementCvdInfo> GetProblematicCvdsPageOf(PageProperties pageProperties, PvdId cvdId)
        {
            return RunRetries(() => DecoratedAdminApi.GetProblematicCvdsPageOf(pageProperties, cvdId));
        }

        public QueryPage<ManagementCvdInfo> NextProblematicCvds(PageProperties pageProperties)
        {
            return RunRetries(() => DecoratedAdminApi.NextProblematicCvds(pageProperties));
        }

        public void UpdateSubnetBandwidthLimits(IList<SubnetBandwidthLimitInfo> limits)
        {
            RunRetries(() => DecoratedAdminApi.UpdateSubnetBandwidthLimits(limits));
        }

        public IList<SubnetBandwidthLimitInfoWithUsage> GetSubnetBandwidthLimits()
        {
            return RunRetries(() => DecoratedAdminApi.GetSubnetBandwidthLimits());
        }

        public bool IsCeipInstalled()
        {
            return RunRetries(() => DecoratedAdminApi.IsCeipInstalled());
        }

        public CeipInfo GetCeipInfo()
        {
            return RunRetries(() => DecoratedAdminApi.GetCeipInfo());
        }

        public bool SetCeip(CeipInfo info)
        {
            return RunRetries(() => DecoratedAdminApi.SetCeip(info));
        }

        public void CeipRecord(string featureName, long? entityId, Dictionary<string, string> info)
        {
            RunRetries(() => DecoratedAdminApi.CeipRecord(featureName, entityId, info));
        }

        public QueryPage<WebReportContainer> NextWebReportContainers(PageProperties pageProperties)
        {
            return RunRetries(() => DecoratedAdminApi.NextWebReportContainers(pageProperties));
        }

        public ReportData GetScheduleReportData(int reportId, ReportType type)
        {
            return RunRetries(() => DecoratedAdminApi.GetScheduleReportData(reportId, type));
        }

        public void GetProbHandlerResult(ContainerId deviceId)
        {
            RunRetries(() => DecoratedAdminApi.GetProbHandlerResult(deviceId));
        }

        public Stream DownloadReports(IList<long> reportIds)
        {
            return RunRetries(() => DecoratedAdminApi.DownloadReports(reportIds));
        }

        public StatisticEntityMap GetEntities()
        {
            return RunRetries(() => DecoratedAdminApi.GetEntities());
        }

        public StatisticsCollectorWrapper GetStatistics(int pageSize)
        {
            return RunRetries(() => DecoratedAdminApi.GetStatistics(pageSize));
        }

        public StatisticsCollectorWrapper GetFilteredStatistics(int pageSize, DateTime timeStamp)
        {
            return RunRetries(() => DecoratedAdminApi.GetFilteredStatistics(pageSize, timeStamp));
        }

        public string PruneStatistics(DateTime timeStamp)
        {
            return RunRetries(() => DecoratedAdminApi.PruneStatistics(timeStamp));
        }

        public ActiveDirectoryEntity GetActiveDirectoryUserByUsername(string username)
        {
            return RunRetries(() => DecoratedAdminApi.GetActiveDirectoryUserByUsername(username));
        }

        public void DumpQueuesContents()
        {
            RunRetries(() => DecoratedAdminApi.DumpQueuesContents());
        }

        public IList<LicenseKey> GetLicenseKeysFromCharacteristicsIfExist(ContainerId containerId, ImageIdentifier previousBiVersion)
        {
            return RunRetries(() => DecoratedAdminApi.GetLicenseKeysFromCharacteristicsIfExist(containerId, previousBiVersion));
        }

        public IList<BaseImageInfo> GetUpdateCandidateAppLayersForDevice(ContainerId deviceId)
        {
            return RunRetries(() => DecoratedAdminApi.GetUpdateCandidateAppLayersForDevice(deviceId));
        }

        public TaskInfo ImportVirtualDisk(string virtualDiskPath, string appLayerName, int volumeId, string[] licenseKeys)
        {
            return RunRetries(() => DecoratedAdminApi.ImportVirtualDisk(virtualDiskPath, appLayerName, volumeId, licenseKeys));
        }

        public QueryPage<CombinedMgmtNode> NextManagementServerNodes(PageProperties pageProperties)
        {
            return RunRetries(() => DecoratedAdminApi.NextManagementServerNodes(pageProperties));
        }

        public IList<MongoServerNodeInfo> GetAllMongoServerNodes()
        {
            return RunRetries(() => DecoratedAdminApi.GetAllMongoServerNodes());
        }

        public IList<AppCaptureTaskInfo> GetAppCaptureTasks(IList<TaskId> taskIds)
        {
            return RunRetries(() => DecoratedAdminApi.GetAppCaptureTasks(taskIds));
        }

        public QueryPage<LayerGroupInfo> NextLayerGroups(PageProperties pageProperties)
        {
            return RunRetries(() => DecoratedAdminApi.NextLayerGroups(pageProperties));
        }

        public IList<LayerGroupInfo> ImportLayerGroups(IList<LayerGroupInfo> groups)
        {
            return RunRetries(() => DecoratedAdminApi.ImportLayerGroups(groups));
        }

        public IList<LayerGroupInfo> GetLayerGroupInfo(byte[] content)
        {
            return RunRetries(() => DecoratedAdminApi.GetLayerGroupInfo(content));
        }

        public int GetNumberOfCvdsWithOngoingAssignmentsCount(IList<PvdId> cvdIds)
        {
            return RunRetries(() => DecoratedAdminApi.GetNumberOfCvdsWithOngoingAssignmentsCount(cvdIds));
        }

        public ApplyLayersTaskData GetNumberOfCvdsWithOngoingAssignmentsCountForTasks(IList<TaskId> taskIds)
        {
            return RunRetries(() => DecoratedAdminApi.GetNumberOfCvdsWithOngoingAssignmentsCountForTasks(taskIds));
        }

        public string GetUserPreferenceParam(string key)
        {
            return RunRetries(() => DecoratedAdminApi.GetUserPreferenceParam(key));
        }

        public void SetUserPreferenceParam(string key, string value)
        {
            RunRetries(() => DecoratedAdminApi.SetUserPreferenceParam(key, value));
        }
    }
}
