/*
 * Gives client code a typed WCF proxy for the administration contract IAdminApi, so callers can
 * program against IAdminApiProxy instead of raw channels. The endpoint's binding comes from the
 * configuration entry named by CONF_NAME, and one constructor replaces its address. Every contract
 * member in the region passes its arguments to the ClientBase Channel and returns whatever the
 * service sends back, with no caching, retries, translation or state of its own. ClientBase
 * creates and opens the channel on first use, so no separate setup call is needed. A communication
 * failure leaves the proxy faulted, and it must then be aborted and replaced rather than reused.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Filter;
using Ralsalia.Common.StatisticsInfrastructure;
using Ralsalia.Management.ReportCommon;
using System.Web.Services;
using System.IO;

namespace Ralsalia.Management.Common {
    /// <summary>
    /// Derives from ClientBase&lt;IAdminApi&gt;, which supplies channel creation and lifetime
    /// (Open, Close, Abort, Dispose), and implements IAdminApiProxy by delegation. It adds no field
    /// besides the constant, so an instance holds only the base class's single channel. Disposing
    /// the instance closes that channel, and any call made after a close or a fault throws from the
    /// base class.
    /// </summary>
    public class AdminApiProxy : ClientBase<IAdminApi>, IAdminApiProxy {
        /// <summary>
        /// Name of the client endpoint element in the application configuration. Both constructors
        /// pass it, so binding and behaviors always come from that entry. A missing or misspelled
        /// entry makes construction throw InvalidOperationException.
        /// </summary>
        private const string CONF_NAME = "AdminClientEndpoint";

        /// <summary>
        /// Uses the address written in the configured endpoint as well as its binding.
        /// </summary>
        public AdminApiProxy()
            : base(CONF_NAME) {
        }

        /// <summary>
        /// Keeps the configured binding but sends to the given address. new EndpointAddress parses
        /// the string as an absolute URI, so null throws ArgumentNullException and a malformed
        /// string throws UriFormatException before the base constructor runs. A URI scheme that
        /// does not suit the configured binding fails only later, when the channel is created.
        /// </summary>
        public AdminApiProxy(string address)
            : base(CONF_NAME, new EndpointAddress(address)) {
        }

        /// <summary>
        /// Exposes the protected ClientBase.Channel, so callers can reach IAdminApi members
        /// directly or pass the channel on. Calls made through it share this proxy's channel and
        /// its state, including a fault.
        /// </summary>
        public IAdminApi AdminApiChannel {
            get {
				return Channel;
            }
        }

        /// <summary>
        /// Static, so it can be called without an instance. It only returns what
        /// NetUtils.ConstructMgmtAddress builds for the host name localhost, and nothing in this
        /// class calls it.
        /// </summary>
        public static string ConstructLocalAddress() {
            return NetUtils.ConstructMgmtAddress("localhost");
        }

        #region IAdminApiProxy Members

        /// <summary>
        /// All members of this region have one shape: pass the arguments to Channel unchanged and
        /// return its result. The first such call opens the channel if the caller has not called
        /// Open. Service faults and communication errors surface here as exceptions, and the proxy
        /// does not catch them.
        /// </summary>
        public string ManagementHighAvailabilityWarningMessage() {
            return Channel.ManagementHighAvailabilityWarningMessage();
        }

        /// <summary>
        /// The full namespace ties the return type to the SerializedObjects ReportingParameter,
        /// even if another imported namespace declares the same name.
        /// </summary>
        public Ralsalia.Common.SerializedObjects.ReportingParameter[] ReportingGetReportParameters(string path) {
            return Channel.ReportingGetReportParameters(path);
        }

        /// <summary>
        /// The definition bytes travel inside a single message, so their size is limited by the
        /// maximum message size and reader quotas of the configured binding, not by this method.
        /// </summary>
        public ReportingCatalogItem ReportingCreateReport(string report, string description, byte[] definition) {
            return Channel.ReportingCreateReport(report, description, definition);
        }

        /// <summary>
        /// This and the other batch members send their lists as given. The proxy does not check for
        /// null, empty or duplicate entries, so those cases are decided by the service.
        /// </summary>
        public void ReportingDeleteItems(IList<string> reports) {
            Channel.ReportingDeleteItems(reports);
        }

        public ReportingCatalogItem ReportingUpdateReport(string report, string name, string description, byte[] definition) {
            return Channel.ReportingUpdateReport(report, name, description, definition);
        }

        /// <summary>
        /// Returns the service's stream without reading it, so the caller owns it and should
        /// dispose it once read. With a streamed binding, the underlying connection stays busy
        /// until the stream is closed.
        /// </summary>
        public Stream ReportingGenerateReport(string reportPath, string sessionId, string format, string devInfo) {
            return Channel.ReportingGenerateReport(reportPath, sessionId, format, devInfo);
        }

        /// <summary>
        /// Like the other Validate members, this only returns a result. The proxy never runs a
        /// validation before the matching action on its own, so a caller that wants the check must
        /// call it first.
        /// </summary>
        public string ReportingValidateReportGeneration(string reportPath, ParameterValue[] parameters, string format) {
            return Channel.ReportingValidateReportGeneration(reportPath, parameters, format);
        }

        /// <summary>
        /// typeFileters is a bool array sent unchanged. Its length and the meaning of each position
        /// are not checked here.
        /// </summary>
        public ReportingCatalogItem[] ReportingListReports(string name, bool[] typeFileters) {
            return Channel.ReportingListReports(name, typeFileters);
        }

        public ReportingCatalogItem[] ReportingListReportsByName(string searchString) {
            return Channel.ReportingListReportsByName(searchString);
        }

        /// <summary>
        /// Returns the service's list of problems. The proxy neither inspects the list nor throws
        /// when it is non-empty.
        /// </summary>
        public IList<ValidationProblem> ValidateReportServer(ReportServerInfo serverInfo) {
            return Channel.ValidateReportServer(serverInfo);
        }

        /// <summary>
        /// The returned object is deserialized data, not a live reference. Changing its fields
        /// affects nothing on the server until it is sent back through SetEmailSettingInfo.
        /// </summary>
        public EmailSettingInfo GetEmailSettingInfo() {
            return Channel.GetEmailSettingInfo();
        }

        public void SetEmailSettingInfo(EmailSettingInfo info) {
            Channel.SetEmailSettingInfo(info);
        }

        /// <summary>
        /// Pairs with SetReportServerInfo in the same way as the email settings: edit the returned
        /// object, then send it back. ValidateReportServer accepts the same ReportServerInfo type.
        /// </summary>
        public ReportServerInfo GetReportServerInfo() {
            return Channel.GetReportServerInfo();
        }

        public void SetReportServerInfo(ReportServerInfo info) {
            Channel.SetReportServerInfo(info);
        }

        public void UpdateBaseImageInfo(ImageIdentifier imageIdentifier, string name, string description) {
            Channel.UpdateBaseImageInfo(imageIdentifier, name, description);
        }

        /// <summary>
        /// Takes a list of identifiers, while UpdateBaseImageInfo and GetBaseImage take a single
        /// one.
        /// </summary>
        public void RemoveBaseImageVersion(IList<ImageIdentifier> biIdentifiers) {
            Channel.RemoveBaseImageVersion(biIdentifiers);
        }

        public BaseImageInfo GetBaseImage(ImageIdentifier biIdentifier) {
            return Channel.GetBaseImage(biIdentifier);
        }

        public IList<BaseImageInfo> GetAllBaseImages() {
            return Channel.GetAllBaseImages();
        }

        /// <summary>
        /// The bool comes straight from the service. The proxy does not turn false into an
        /// exception, so callers must check it.
        /// </summary>
        public bool RemoveTask(TaskId taskId) {
            return Channel.RemoveTask(taskId);
        }

        /// <summary>
        /// Both layer lists and the two bool flags, uOnly and allowDecrypted, are forwarded as
        /// given. The proxy does not check that addedLayers and removedLayers are disjoint, and
        /// swapping the two flags still compiles.
        /// </summary>
        public TaskInfo AssignContainerToAnExistingCvd(ContainerId containerId, PvdId pvdId, ImageIdentifier biIdentifier,
            IList<ImageIdentifier> addedLayers, IList<ImageIdentifier> removedLayers,
            DomainInfo domainInfo, bool uOnly, bool allowDecrypted) {
            return Channel.AssignContainerToAnExistingCvd(containerId, pvdId, biIdentifier, addedLayers, removedLayers, domainInfo, uOnly, allowDecrypted);
        }

        /// <summary>
        /// Same parameters as AssignContainerToAnExistingCvd, but forwarded to the Reference
        /// contract member. Choosing between the two is left to the caller.
        /// </summary>
        public TaskInfo AssignContainerToAnExistingReferenceCvd(ContainerId containerId, PvdId pvdId, ImageIdentifier biIdentifier,
            IList<ImageIdentifier> addedLayers, IList<ImageIdentifier> removedLayers,
            DomainInfo domainInfo, bool uOnly, bool allowDecrypted) {
            return Channel.AssignContainerToAnExistingReferenceCvd(containerId, pvdId, biIdentifier, addedLayers, removedLayers, domainInfo, uOnly, allowDecrypted);
        }

        /// <summary>
        /// Returns the service's list of CvdDevicePair values, whereas
        /// AssignContainerToNewReferenceCvd returns nothing. volumeId is sent with no range check.
        /// </summary>
        public IList<CvdDevicePair> AssignContainerToNewCvd(IList<ContainerId> containerIds, PolicyIdentifier policyIdentifier, ImageIdentifier biIdentifier, IList<ImageIdentifier> layerIdentifiers, int volumeId) {
            return Channel.AssignContainerToNewCvd(containerIds, policyIdentifier, biIdentifier, layerIdentifiers, volumeId);
        }

        public void AssignContainerToNewReferenceCvd(IList<ContainerId> containerIds, PolicyIdentifier policyIdentifier, ImageIdentifier biIdentifier, IList<ImageIdentifier> layers, int volumeId) {
            Channel.AssignContainerToNewReferenceCvd(containerIds, policyIdentifier, biIdentifier, layers, volumeId);
        }

        /// <summary>
        /// The content arrives as one byte array, held wholly in memory and bounded by the
        /// binding's message size. AddStaticMinimalSet takes the same byte array shape.
        /// </summary>
        public byte[] GetStaticMinimalSetContent() {
            return Channel.GetStaticMinimalSetContent();
        }

        public void RemoveStaticMinimalSet() {
            Channel.RemoveStaticMinimalSet();
        }

        public void RejectContainers(IList<ContainerId> containersIds) {
            Channel.RejectContainers(containersIds);
        }

        /// <summary>
        /// systemOnly and allowDecrypted are both bool, so swapping them at a call site compiles
        /// without warning. Named arguments keep such calls readable; the same holds for
        /// ConfirmReferenceRestore.
        /// </summary>
        public void ConfirmRestore(ContainerId containerId, bool systemOnly, bool allowDecrypted) {
            Channel.ConfirmRestore(containerId, systemOnly, allowDecrypted);
        }

        /// <summary>
        /// Plain and Reference forms of force upload exist. Both take only a ContainerId and return
        /// the ContainerInfo the service reports.
        /// </summary>
        public ContainerInfo ForceUpload(ContainerId containerId) {
            return Channel.ForceUpload(containerId);
        }

        public ContainerInfo ForceUploadReference(ContainerId containerId) {
            return Channel.ForceUploadReference(containerId);
        }

        public void ConfirmReferenceRestore(ContainerId containerId, bool systemOnly, bool allowDecrypted) {
            Channel.ConfirmReferenceRestore(containerId, systemOnly, allowDecrypted);
        }

        public void RemoveContainers(IList<ContainerId> containersIds) {
            Channel.RemoveContainers(containersIds);
        }

        /// <summary>
        /// The default downloadOnly = false is bound at compile time only when the caller's
        /// variable is typed AdminApiProxy. Calls through IAdminApiProxy use that interface's own
        /// default, if it declares one. Either way, the value is always sent explicitly to the
        /// service.
        /// </summary>
        public TaskInfo AssignBi(IList<PvdId> ids, IList<PvdId> blocked, ImageIdentifier biIdentifier, bool downloadOnly = false) {
            return Channel.AssignBi(ids, blocked, biIdentifier, downloadOnly);
        }

        /// <summary>
        /// ids and blocked are separate lists. The proxy does not remove blocked entries from ids;
        /// it sends both lists for the service to reconcile.
        /// </summary>
        public TaskInfo UpdateAppLayers(IList<PvdId> ids, IList<PvdId> blocked, IList<ImageIdentifier> addedLayerIdentifiers, IList<ImageIdentifier> removedLayerIdentifiers, bool downloadOnly = false) {
            return Channel.UpdateAppLayers(ids, blocked, addedLayerIdentifiers, removedLayerIdentifiers, downloadOnly);
        }

        /// <summary>
        /// The Reference variants of AssignBi and UpdateAppLayers take no downloadOnly parameter,
        /// so none is sent for reference targets.
        /// </summary>
        public TaskInfo AssignBiToReference(IList<PvdId> ids, IList<PvdId> blocked, ImageIdentifier biIdentifier) {
            return Channel.AssignBiToReference(ids, blocked, biIdentifier);
        }

        public TaskInfo UpdateAppLayersToReference(IList<PvdId> ids, IList<PvdId> blocked, IList<ImageIdentifier> addedLayerIdentifiers, IList<ImageIdentifier> removedLayerIdentifiers) {
            return Channel.UpdateAppLayersToReference(ids, blocked, addedLayerIdentifiers, removedLayerIdentifiers);
        }

        /// <summary>
        /// message is filled from the service's reply. If the call throws, the caller's variable is
        /// not definitely assigned, so read message only after a normal return, together with the
        /// bool result.
        /// </summary>
        public bool ConfigureGatewayServer(GatewayServerNode node, out string message) {
            return Channel.ConfigureGatewayServer(node, out message);
        }

        public TaskInfo UpgradeToThisAppLayers(IList<PvdId> ids, IList<PvdId> blocked, ImageIdentifier upgradeToThisAppLayer) {
            return Channel.UpgradeToThisAppLayers(ids, blocked, upgradeToThisAppLayer);
        }

        public TaskInfo UpgradeToThisAppLayersReferenceCvds(IList<PvdId> ids, IList<PvdId> blocked, ImageIdentifier upgradeToThisAppLayer) {
            return Channel.UpgradeToThisAppLayersReferenceCvds(ids, blocked, upgradeToThisAppLayer);
        }

        /// <summary>
        /// downloadOnly has no default here, unlike AssignBi and UpdateAppLayers, so every caller
        /// must state it. migrationPairs carries a DomainInfo per entry instead of one shared
        /// value.
        /// </summary>
        public TaskInfo Migrate(IList<CvdIdDomainInfoPair> migrationPairs, IList<PvdId> blocked, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers, bool downloadOnly) {
            return Channel.Migrate(migrationPairs, blocked, biIdentifier, appLayerIdentifiers, downloadOnly);
        }

        /// <summary>
        /// The three provisioning members below differ in inputs. This one takes a base image, a
        /// policy and one shared DomainInfo. The next adds app layers. The third replaces the
        /// shared DomainInfo with ContainerIdDomainInfoPair entries.
        /// </summary>
        public TaskInfo DeviceProvisioning(
            IList<ContainerId> ids, IList<ContainerId> blocked, ImageIdentifier biIdentifier,
            PolicyIdentifier policyIdentifier, DomainInfo domainInfo, int volumeId, bool downloadOnly = false)
        {
            return Channel.DeviceProvisioning(ids, blocked, biIdentifier, policyIdentifier, domainInfo, volumeId, downloadOnly);
        }
        public TaskInfo BaseWithAppLayersProvisioning(
            IList<ContainerId> ids, IList<ContainerId> blocked, ImageIdentifier biIdentifier,
            IList<ImageIdentifier> appLayerIdentifiers, PolicyIdentifier policyIdentifier,
            DomainInfo domainInfo, int volumeId, bool downloadOnly = false) {
            return Channel.BaseWithAppLayersProvisioning(ids, blocked, biIdentifier, appLayerIdentifiers, policyIdentifier, domainInfo, volumeId, downloadOnly);
        }

        /// <summary>
        /// Each ContainerIdDomainInfoPair carries its own domain data, which is why no separate
        /// DomainInfo parameter appears. blocked is still a plain ContainerId list.
        /// </summary>
        public TaskInfo BaseWithAppLayersAndDomainInfoProvisioning(IList<ContainerIdDomainInfoPair> devicePairs, IList<ContainerId> blocked, ImageIdentifier biIdentifier, IList<ImageIdentifier > appLayerIdentifiers, PolicyIdentifier policyIdentifier, int volumeId, bool downloadOnly = false) {
            return Channel.BaseWithAppLayersAndDomainInfoProvisioning(devicePairs, blocked, biIdentifier, appLayerIdentifiers, policyIdentifier, volumeId, downloadOnly);
        }

        /// <summary>
        /// Adds a LayerGroupId to the inputs of the app-layer form but has no downloadOnly
        /// parameter, so none is sent.
        /// </summary>
        public TaskInfo LayerGroupProvisioning(IList<ContainerId> ids, IList<ContainerId> blocked, LayerGroupId layerGroupId, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers, PolicyIdentifier policyIdentifier, DomainInfo domainInfo, int volumeId) {
            return Channel.LayerGroupProvisioning(ids, blocked, layerGroupId, biIdentifier, appLayerIdentifiers, policyIdentifier, domainInfo, volumeId);
        }

        /// <summary>
        /// Takes the same biIdentifier, layer lists and downloadOnly flag as layer assignment, plus
        /// the target pvds. The proxy does not call UpdateAppLayers or AssignBi afterwards.
        /// </summary>
        public IList<AssignmentCompatibilityValidationResult> ValidateLayersAssignment(IList<PvdId> pvds, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedLayerIdentifiers, IList<ImageIdentifier> removedLayerIdentifiers, bool downloadOnly) {
            return Channel.ValidateLayersAssignment(pvds, biIdentifier, addedLayerIdentifiers, removedLayerIdentifiers, downloadOnly);
        }

        public IList<AssignmentCompatibilityValidationResult> ValidateBiEnforcement(IList<PvdId> pvds) {
            return Channel.ValidateBiEnforcement(pvds);
        }

        public IList<AssignmentCompatibilityValidationResult> ValidateBiAssignmentForDevice(IList<ContainerId> containerIds, ImageIdentifier biIdentifier, IList<ImageIdentifier> layerIdentifiers) {
            return Channel.ValidateBiAssignmentForDevice(containerIds, biIdentifier, layerIdentifiers);
        }

        /// <summary>
        /// Takes migration targets as a dictionary keyed by PvdId, whereas Migrate takes a list of
        /// CvdIdDomainInfoPair, so a caller that validates and then migrates must convert between
        /// the two shapes. A dictionary cannot hold the same PvdId twice, so duplicates are gone
        /// before the call.
        /// </summary>
        public IList<AssignmentCompatibilityValidationResult> ValidateMigration(IDictionary<PvdId, DomainInfo> migrationPairs, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers) {
            return Channel.ValidateMigration(migrationPairs, biIdentifier, appLayerIdentifiers);
        }

        /// <summary>
        /// Many members come in plain and Reference forms, such as GetCvdInfo and
        /// GetReferenceCvdInfo, or GetPvds and GetReferencePvds. Their signatures match, so passing
        /// an id to the wrong form compiles and is not caught here.
        /// </summary>
        public ManagementCvdInfo GetCvdInfo(PvdId pvdId) {
            return Channel.GetCvdInfo(pvdId);
        }

        public ManagementCvdInfo GetReferenceCvdInfo(PvdId pvdId) {
            return Channel.GetReferenceCvdInfo(pvdId);
        }

        public ContainerInfo GetContainerInfo(ContainerId containerId) {
            return Channel.GetContainerInfo(containerId);
        }

        /// <summary>
        /// GetContainerInfo, GetContainerCharacteristics and GetContainerAgentInfo all take a
        /// ContainerId but return different types. Each is a separate round trip, so fetching all
        /// three costs three calls.
        /// </summary>
        public ContainerCharacteristics GetContainerCharacteristics(ContainerId containerId) {
            return Channel.GetContainerCharacteristics(containerId);
        }

        public AgentInformation GetContainerAgentInfo(ContainerId containerId) {
            return Channel.GetContainerAgentInfo(containerId);
        }

        public void UpdatePolicyInfo(PolicyIdentifier policyIdentifier, string name, string description) {
			Channel.UpdatePolicyInfo(policyIdentifier, name, description);
		}

        /// <summary>
        /// Returns a PolicyIdentifier. The proxy does not modify the argument object, so any
        /// identifier the service assigns is available only through the return value.
        /// </summary>
        public PolicyIdentifier UpdatePolicy(PolicyIdentifier policyIdentifier, DesktopPolicy desktopPolicy) {
			return Channel.UpdatePolicy(policyIdentifier, desktopPolicy);
		}
        
        /// <summary>
        /// Returns the identifier the service creates. UpdateBiRulesInfo, SetAsDefaultRules,
        /// RemoveBiRules and GetBiRulesContent take that BIRulesId.
        /// </summary>
        public BIRulesId AddBiRules(BiRules biRules, string name, string description) {
			return Channel.AddBiRules(biRules, name, description);
		}

		public void UpdateBiRulesInfo(BIRulesId biRulesId, string name, string description) {
			Channel.UpdateBiRulesInfo(biRulesId, name, description);
		}

		public void SetAsDefaultRules(BIRulesId biRulesId) {
			Channel.SetAsDefaultRules(biRulesId);
		}

		public void RemoveBiRules(IList<BIRulesId> biRulesIds) {
			Channel.RemoveBiRules(biRulesIds);
		}

        /// <summary>
        /// Returns a TaskInfo rather than a test outcome, and the proxy adds no waiting. Progress
        /// has to be read later through the task queries.
        /// </summary>
        public TaskInfo TestBiRulesDraft(BIRulesId biRulesId, PvdId pvdId, ImageIdentifier baseImageIdentifier, IList<ImageIdentifier> layerIdentifiers) {
            return Channel.TestBiRulesDraft(biRulesId, pvdId, baseImageIdentifier, layerIdentifiers);
        }

        /// <summary>
        /// The payload is one byte array in a single message, so its size is bounded by the
        /// binding. The bool result is the service's and is not checked here; the same holds for
        /// AddDesktopInstaller and AddCommonFilesList.
        /// </summary>
        public bool AddStaticMinimalSet(byte[] payload) {
            return Channel.AddStaticMinimalSet(payload);
        }

        public bool AddDesktopInstaller(byte[] payload) {
            return Channel.AddDesktopInstaller(payload);
        }

        public byte[] GetDesktopInstaller() {
            return Channel.GetDesktopInstaller();
        }

        public bool AddCommonFilesList(byte[] payload) {
            return Channel.AddCommonFilesList(payload);
        }

        /// <summary>
        /// Paging members take a PageProperties and return one QueryPage. The proxy keeps no cursor
        /// between calls, so the caller must build each request from the previous page itself.
        /// </summary>
        public QueryPage<ContainerInfo> NextContainers(ContainerType type, PageProperties pageProperties) {
            return Channel.NextContainers(type, pageProperties);
        }

        /// <summary>
        /// The PageOf members take an identifier next to PageProperties. The proxy forwards both
        /// and does not itself work out which page holds that identifier.
        /// </summary>
        public QueryPage<ContainerInfo> GetContainersPageOf(ContainerType type, PageProperties pageProperties, ContainerId containerId) {
            return Channel.GetContainersPageOf(type, pageProperties, containerId);
        }

        /// <summary>
        /// Batch lookup by identifiers. The order of results and any unknown ids are handled by the
        /// service, not here.
        /// </summary>
        public IList<ContainerInfo> GetContainers(IList<ContainerId> containerIds) {
            return Channel.GetContainers(containerIds);
        }

        public QueryPage<EventInfo> NextEvents(PageProperties pageProperties) {
            return Channel.NextEvents(pageProperties);
        }

        public QueryPage<AuditEventInfo> NextAuditEvents(PageProperties pageProperties) {
            return Channel.NextAuditEvents(pageProperties);
        }

        public IList<EventInfo> GetEvents(IList<EventId> eventIds) {
            return Channel.GetEvents(eventIds);
        }

        public QueryPage<ReportInfo> NextReports(PageProperties pageProperties) {
            return Channel.NextReports(pageProperties);
        }

        public IList<ReportInfo> GetReports(IList<ReportId> reportIds) {
            return Channel.GetReports(reportIds);
        }

        public QueryPage<ServerNode> NextServers(PageProperties pageProperties) {
            return Channel.NextServers(pageProperties);
        }

        public QueryPage<GatewayServerNode> NextGatewayServers(PageProperties pageProperties) {
            return Channel.NextGatewayServers(pageProperties);
        }

        /// <summary>
        /// Server ids are long here but int in StartStopServer, RemoveServers, SetMaxConnections
        /// and SetSslParameters, so ids need converting between them. A long above int.MaxValue
        /// (2147483647) cannot go through the int members.
        /// </summary>
        public IList<ServerNode> GetServers(IList<long> serverIds) {
            return Channel.GetServers(serverIds);
        }

        /// <summary>
        /// Gateway server ids are long here and int in RemoveGatewayServers, so the same conversion
        /// applies.
        /// </summary>
        public IList<GatewayServerNode> GetGatewayServers(IList<long> gatewayServerIds) {
            return Channel.GetGatewayServers(gatewayServerIds);
        }

        /// <summary>
        /// Returns the service's int as it is. The GatewayServerNode passed in is not updated by
        /// the proxy.
        /// </summary>
        public int RegistGatewayServer(GatewayServerNode node) {
            return Channel.RegistGatewayServer(node);
        }

        public QueryPage<VolumeWithCvdCount> NextVolumes(PageProperties pageProperties) {
            return Channel.NextVolumes(pageProperties);
        }

        public IList<VolumeWithCvdCount> GetVolumes(IList<int> ids) {
            return Channel.GetVolumes(ids);
        }

        public QueryPage<TransactionInfo> NextTransactions(PageProperties pageProperties) {
            return Channel.NextTransactions(pageProperties);
        }

        /// <summary>
        /// The projection members return QueryPage&lt;QueryProjectionsResult&gt; and share this
        /// one-argument shape, except GetDisconnectInfo and GetContainerProjections, which take an
        /// extra value.
        /// </summary>
        public QueryPage<QueryProjectionsResult> GetTransactionProjections(PageProperties pageProperties) {
            return Channel.GetTransactionProjections(pageProperties);
        }

        public QueryPage<QueryProjectionsResult> GetSubTransactionProjections(PageProperties pageProperties) {
            return Channel.GetSubTransactionProjections(pageProperties);
        }

        public QueryPage<QueryProjectionsResult> GetAssignmentProjections(PageProperties pageProperties) {
            return Channel.GetAssignmentProjections(pageProperties);
        }

        /// <summary>
        /// hoursBack is sent as given. The proxy neither rejects zero or negative values nor
        /// converts units, so 24 reaches the service as 24.
        /// </summary>
        public QueryPage<QueryProjectionsResult> GetDisconnectInfo(PageProperties pageProperties, int hoursBack) {
            return Channel.GetDisconnectInfo(pageProperties, hoursBack);
        }


        public QueryPage<QueryProjectionsResult> GetEventProjections(PageProperties pageProperties) {
            return Channel.GetEventProjections(pageProperties);
        }

        public QueryPage<QueryProjectionsResult> GetContainerProjections(PageProperties pageProperties, ContainerType containerType) {
            return Channel.GetContainerProjections(pageProperties, containerType);
        }

        public QueryPage<QueryProjectionsResult> GetCvdProjections(PageProperties pageProperties) {
            return Channel.GetCvdProjections(pageProperties);
        }

        public IList<TransactionInfo> GetTransactions(IList<TransactionId> transactionIds) {
            return Channel.GetTransactions(transactionIds);
        }

        public QueryPage<DriverInfo> NextDrivers(PageProperties pageProperties) {
            return Channel.NextDrivers(pageProperties);
        }

        public IList<DriverInfo> GetDrivers(IList<DriverId> driverIds) {
            return Channel.GetDrivers(driverIds);
        }

        public DriverInfo GetDriverInfo(DriverId driverId) {
            return Channel.GetDriverInfo(driverId);
        }

        /// <summary>
        /// Takes raw long ids, while GetEvents and DeleteEvents take EventId values. The compiler
        /// therefore rejects EventId lists here but accepts any list of longs.
        /// </summary>
        public IList<AuditEventInfo> GetAuditEvents(IList<long> eventIds) {
            return Channel.GetAuditEvents(eventIds);
        }

        /// <summary>
        /// containerId is a list, and the single allow flag applies to every container in it.
        /// AllowCollectionNetworkOperations does the same for collections.
        /// </summary>
        public void AllowNetworkOperations(IList<ContainerId> containerId, bool allow) {
            Channel.AllowNetworkOperations(containerId, allow);
        }

        public void AllowCollectionNetworkOperations(IList<CollectionId> collectionIds, bool allow) {
            Channel.AllowCollectionNetworkOperations(collectionIds, allow);
        }
        
        /// <summary>
        /// DeleteEvents removes by id. DeleteEventsByFilter, further down, removes by
        /// FilterExpression, and AckEvents changes acknowledgement without deleting.
        /// </summary>
        public void DeleteEvents(IList<EventId> ids) {
            Channel.DeleteEvents(ids);
        }

        public string GetEventException(EventId id) {
            return Channel.GetEventException(id);
        }

        /// <summary>
        /// Pages PvdId values tied to one base image identifier. The Reference form has the same
        /// signature and forwards to its own contract member.
        /// </summary>
        public QueryPage<PvdId> NextBiPreviousVersionCvdIds(ImageIdentifier baseImageIdentifier, PageProperties pageProperties) {
            return Channel.NextBiPreviousVersionCvdIds(baseImageIdentifier, pageProperties);
        }

        public QueryPage<PvdId> NextBiPreviousVersionReferenceCvdIds(ImageIdentifier baseImageIdentifier, PageProperties pageProperties) {
            return Channel.NextBiPreviousVersionReferenceCvdIds(baseImageIdentifier, pageProperties);
        }

        public void UpgradePolicy(PolicyIdentifier policyIdentifier) {
            Channel.UpgradePolicy(policyIdentifier);
        }

        public void UpgradePolicyIncludeReference(PolicyIdentifier policyIdentifier) {
            Channel.UpgradePolicyIncludeReference(policyIdentifier);
        }

        /// <summary>
        /// maxVersion is sent as given. Comparing it against stored versions happens in the
        /// service, not here; the same holds for GetPolicyVersions.
        /// </summary>
        public IList<BaseImageInfo > GetBiVersions(int biId, ImageVersion maxVersion) {
            return Channel.GetBiVersions(biId, maxVersion);
        }

        public MiniServerStatus GetServerStatus() {
            return Channel.GetServerStatus();
        }

        public WorkTasks GetRunningCvdTask(PvdId pvdId) {
            return Channel.GetRunningCvdTask(pvdId);
        }

        public IList<PolicyInfo> GetPolicyVersions(int policyId, ImageVersion maxVersion) {
            return Channel.GetPolicyVersions(policyId, maxVersion);
        }

        public ImageVersion GetLatestPolicyVersion(int policyId) {
            return Channel.GetLatestPolicyVersion(policyId);
        }

        /// <summary>
        /// resetUploadCounter applies to every container in the list. WakeUpCollection takes the
        /// same flag for collections.
        /// </summary>
        public void WakeUpContainer(IList<ContainerId> containerIds, bool resetUploadCounter) {
            Channel.WakeUpContainer(containerIds, resetUploadCounter);
        }

        public void RebuildLocalCache(IList<ContainerId> containerIds) {
            Channel.RebuildLocalCache(containerIds);
        }

        public void WakeUpCollection(IList<CollectionId> collectionIds, bool resetUploadCounter) {
            Channel.WakeUpCollection(collectionIds, resetUploadCounter);
        }

        /// <summary>
        /// Unlike most members with a Next prefix, this returns a plain IList rather than a
        /// QueryPage, so no page metadata comes back.
        /// </summary>
        public IList<SubTransactionInfo> NextSubTransactions(TransactionId aggregated, PageProperties pageProperties) {
            return Channel.NextSubTransactions(aggregated, pageProperties);
        }

        public IList<SubTransactionInfo> ListPvdSubTransactions(PvdId pvdId) {
            return Channel.ListPvdSubTransactions(pvdId);
        }

        /// <summary>
        /// The filter is sent as built. The proxy neither validates nor evaluates it, so the effect
        /// of an empty or broad filter depends on the service.
        /// </summary>
        public void DeleteEventsByFilter(FilterExpression filters) {
            Channel.DeleteEventsByFilter(filters);
        }

        /// <summary>
        /// Returns PermissionsListInfo, the same type SetRolePermissions accepts.
        /// </summary>
        public PermissionsListInfo GetPermissions() {
            return Channel.GetPermissions();
        }

        /// <summary>
        /// Takes blocked before mCleanup, while EnforceBaseImageToReference takes mCleanup before
        /// blocked. The types differ, so a swapped call does not compile, but call sites read
        /// differently.
        /// </summary>
        public TaskInfo EnforceAllLayers(IList<PvdId> id, IList<PvdId> blocked, bool mCleanup) {
            return Channel.EnforceAllLayers(id, blocked, mCleanup);
        }

        public TaskInfo EnforceBaseImageToReference(IList<PvdId> pvdIds,bool mCleanup, IList<PvdId> blocked){
            return Channel.EnforceBaseImageToReference(pvdIds,mCleanup,blocked);
        }

        public Version GetServerVersion() {
            return Channel.GetServerVersion();
        }
       
        /// <summary>
        /// Machine inventory is fetched either for a PvdId or, in GetBiMachineInventory, for an
        /// ImageIdentifier. The two share a return type but not an input type.
        /// </summary>
        public MachineInventory GetCvdMachineInventory(PvdId pvdId) {
            return Channel.GetCvdMachineInventory(pvdId);
        }

        public MachineInventory GetBiMachineInventory(ImageIdentifier biId) {
            return Channel.GetBiMachineInventory(biId);
        }

        /// <summary>
        /// Returns the report as raw bytes, held wholly in memory. Its format is whatever the
        /// service produces.
        /// </summary>
        public byte[] CvdProgramFileInventoryReport(IList<PvdId> cvdIds, IList<CollectionId> collectionIds) {
            return Channel.CvdProgramFileInventoryReport(cvdIds, collectionIds);
        }

        /// <summary>
        /// The three trailing flags, enforce, mCleanup and plain, are all bool, so a transposition
        /// compiles silently. Named arguments guard against that.
        /// </summary>
        public byte[] ProgramFileCvdDiff(ImageIdentifier biId, IList<ImageIdentifier> addedAppLayers, IList<ImageIdentifier> removedAppLayers, IList<PvdId> cvdIds, IList<CollectionId> collectionIds, bool enforce, bool mCleanup, bool plain) {
            return Channel.ProgramFileCvdDiff(biId, addedAppLayers, removedAppLayers, cvdIds, collectionIds, enforce, mCleanup, plain);
        }

        public byte[] ProgramFileDeviceDiff(ImageIdentifier biId, IList<ImageIdentifier> addedAppLayers, IList<ImageIdentifier> removedAppLayers, IList<ContainerId> deviceIds) {
            return Channel.ProgramFileDeviceDiff(biId, addedAppLayers, removedAppLayers, deviceIds);
        }

        /// <summary>
        /// Compares one identifier with a list of identifiers. PlainProgramFileBiDiff takes the
        /// same two inputs and forwards to its own contract member.
        /// </summary>
        public byte[] ProgramFileBiDiff(ImageIdentifier biId1, IList<ImageIdentifier> biId2) {
            return Channel.ProgramFileBiDiff(biId1, biId2);
        }

        public byte[] PlainProgramFileBiDiff(ImageIdentifier biId, IList<ImageIdentifier> biIds) {
            return Channel.PlainProgramFileBiDiff(biId, biIds);
        }

        /// <summary>
        /// Returns ExtendedArchiveInfo entries, the type that RevertCvd and ValidateRevert accept,
        /// so an entry can be passed straight back.
        /// </summary>
        public IList<ExtendedArchiveInfo> GetCvdArchives(PvdId pvdId) {
            return Channel.GetCvdArchives(pvdId);
        }

        /// <summary>
        /// systemOnly and allowDecrypted are adjacent bools here as in ConfirmRestore, so their
        /// order must be kept by hand.
        /// </summary>
        public TaskInfo RevertCvd(PvdId pvdId, ExtendedArchiveInfo archiveInfo, DomainInfo domainInfo, bool systemOnly, bool allowDecrypted) {
            return Channel.RevertCvd(pvdId, archiveInfo, domainInfo, systemOnly, allowDecrypted);
        }

        public DesktopPolicy GetFactoryPolicyContent() {
            return Channel.GetFactoryPolicyContent();
        }

        public AssignmentAndDriveCompatibilityValidationResult ValidateRestore(ContainerId containerId) {
            return Channel.ValidateRestore(containerId);
        }

        /// <summary>
        /// Takes a ContainerId where RevertCvd takes a PvdId, and puts archiveInfo first, so
        /// validating and then reverting needs both identifiers at hand.
        /// </summary>
        public AssignmentAndDriveCompatibilityValidationResult ValidateRevert(ExtendedArchiveInfo archiveInfo, ContainerId containerId, DomainInfo domainInfo, bool systemOnly) {
            return Channel.ValidateRevert(archiveInfo, containerId, domainInfo, systemOnly);
        }

        public AssignmentAndDriveCompatibilityValidationResult ValidateCreateReferenceCvdFromBi(ContainerId containerId, ImageIdentifier baseImageIdentifier) {
            return Channel.ValidateCreateReferenceCvdFromBi(containerId, baseImageIdentifier);
        }

        /// <summary>
        /// Takes the base image as a plain int, not an ImageIdentifier.
        /// </summary>
        public int CountBaseImagePvds(int baseImageId) {
            return Channel.CountBaseImagePvds(baseImageId);
        }

        public IList<BaseImageInfo> GetBiVersionsByName(string name) {
            return Channel.GetBiVersionsByName(name);
        }

        /// <summary>
        /// Removals and additions go in one call. The proxy does not check for a CollectionId
        /// present in both lists.
        /// </summary>
        public bool ChangeCollections(PvdId pvdId, IList<CollectionId> collectionsRemovedFrom, IList<CollectionId> collectionsAddedTo) {
            return Channel.ChangeCollections(pvdId, collectionsRemovedFrom, collectionsAddedTo);
        }

        /// <summary>
        /// Cancels by PvdId list. CancelLayerAssignments, further down, cancels by assignment id
        /// instead.
        /// </summary>
        public void CancelPendingLayers(IList<PvdId> pvdIdList) {
            Channel.CancelPendingLayers(pvdIdList);
        }

        public QueryPage<AssignmentInfo> NextAssignments(PageProperties properties) {
            return Channel.NextAssignments(properties);
        }

        /// <summary>
        /// Takes the collection as a plain int, while most collection members take CollectionId.
        /// </summary>
        public QueryPage<AssignmentInfo> NextCollectionAssignments(PageProperties properties, int collectionId)
        {
            return Channel.NextCollectionAssignments(properties, collectionId);
        }

        /// <summary>
        /// The identifier is a long, matching the assignment ids used by GetAssignments and
        /// CancelLayerAssignments.
        /// </summary>
        public QueryPage<AssignmentInfo> GetAssignmentsPageOf(PageProperties properties, long id) {
            return Channel.GetAssignmentsPageOf(properties, id);
        }

        public IList<AssignmentInfo> GetAssignments(IList<long> assignmentIds) {
            return Channel.GetAssignments(assignmentIds);
        }

        public AssignmentAndDriveCompatibilityValidationResult ValidateRebase(ContainerId containerId, PvdId pvdId, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedAppLayers, IList<ImageIdentifier> removedAppLayers, DomainInfo domainInfo) {
            return Channel.ValidateRebase(containerId, pvdId, biIdentifier, addedAppLayers, removedAppLayers, domainInfo);
        }
        /// <summary>
        /// Same parameters as ValidateBiLessRebase. Which check runs depends only on the member
        /// chosen.
        /// </summary>
        public AssignmentAndDriveCompatibilityValidationResult ValidateBiLessRebaseUOnly(ContainerId containerId, PvdId pvdId, DomainInfo domainInfo) {
            return Channel.ValidateBiLessRebaseUOnly(containerId, pvdId, domainInfo);
        }

        public QueryPage<PolicyInfo> NextPolicies(PageProperties pageProperties) {
            return Channel.NextPolicies(pageProperties);
        }

        public IList<PolicyInfo> GetPolicies(IList<int> policyIds) {
            return Channel.GetPolicies(policyIds);
        }

        public QueryPage<BIRulesDetailsInfo> NextBiRulesDetails(PageProperties pageProperties) {
            return Channel.NextBiRulesDetails(pageProperties);
        }

        public IList<BIRulesDetailsInfo> GetBiRulesDetailsList(IList<BIRulesId> biRulesIds) {
            return Channel.GetBiRulesDetailsList(biRulesIds);
        }

        /// <summary>
        /// The Pvd paging members, NextPvds, NextArchivedPvds, NextReferencePvds and NextAllPvds,
        /// share one signature, as do their PageOf forms. Only the contract member differs, so
        /// calling the wrong one still compiles.
        /// </summary>
        public QueryPage<ManagementCvdInfo> NextPvds(PageProperties pageProperties) {
            return Channel.NextPvds(pageProperties);
        }

        public QueryPage<CvdAppLayerInfo> NextCvdAppLayers(PageProperties pageProperties) {
            return Channel.NextCvdAppLayers(pageProperties);
        }

        /// <summary>
        /// Returns UserCvdQuickSearchInfo pages, the element type of HandleUserCvdQuickSearch, not
        /// the ManagementCvdInfo used by the Pvd paging members.
        /// </summary>
        public QueryPage<UserCvdQuickSearchInfo> NextCvds(PageProperties pageProperties) {
            return Channel.NextCvds(pageProperties);
        }

        public QueryPage<ManagementCvdInfo> NextArchivedPvds(PageProperties pageProperties) {
            return Channel.NextArchivedPvds(pageProperties);
        }

        public QueryPage<ManagementCvdInfo> GetPvdsPageOf(PageProperties pageProperties, PvdId pvdId) {
            return Channel.GetPvdsPageOf(pageProperties, pvdId);
        }

        public QueryPage<ManagementCvdInfo> NextReferencePvds(PageProperties pageProperties) {
            return Channel.NextReferencePvds(pageProperties);
        }

        public QueryPage<ManagementCvdInfo> NextAllPvds(PageProperties pageProperties) {
            return Channel.NextAllPvds(pageProperties);
        }

        public QueryPage<CvdMigrationDownloadStatusInfo> NextCvdsMigrationDownloadOnlyStatuses(PageProperties pageProperties) {
            return Channel.NextCvdsMigrationDownloadOnlyStatuses(pageProperties);
        }

        public QueryPage<ManagementCvdInfo> GetReferencePvdsPageOf(PageProperties pageProperties, PvdId pvdId) {
            return Channel.GetReferencePvdsPageOf(pageProperties, pvdId);
        }

        public QueryPage<ManagementCvdInfo> GetAllPvdsPageOf(PageProperties pageProperties, PvdId pvdId) {
            return Channel.GetAllPvdsPageOf(pageProperties, pvdId);
        }

        public IList<ManagementCvdInfo> GetPvds(IList<PvdId> pvdIds) {
            return Channel.GetPvds(pvdIds);
        }

        public IList<ManagementCvdInfo> GetReferencePvds(IList<PvdId> pvdIds) {
            return Channel.GetReferencePvds(pvdIds);
        }

        /// <summary>
        /// The two include flags are adjacent bools sent as given. The Reference form takes the
        /// same arguments.
        /// </summary>
        public IList<CvdHistoryEventInfo> GetPvdHistory(PvdId pvdId, bool includeSteadyStateTransactions, bool includeDebugEvents) {
            return Channel.GetPvdHistory(pvdId, includeSteadyStateTransactions, includeDebugEvents);
        }

        public IList<CvdHistoryEventInfo> GetReferencePvdHistory(PvdId pvdId, bool includeSteadyStateTransactions, bool includeDebugEvents) {
            return Channel.GetReferencePvdHistory(pvdId, includeSteadyStateTransactions, includeDebugEvents);
        }

        public QueryPage<BaseImageInfo> NextBIs(PageProperties pageProperties) {
            return Channel.NextBIs(pageProperties);
        }

        public IList<BaseImageInfo> GetBIs(IList<int> biids) {
            return Channel.GetBIs(biids);
        }

        /// <summary>
        /// Takes the RoleId before PageProperties, unlike most paging members, where PageProperties
        /// comes first or alone.
        /// </summary>
        public QueryPage<GroupInfo> NextGroups(RoleId role, PageProperties pageProperties) {
            return Channel.NextGroups(role, pageProperties);
        }

        public IList<GroupInfo> GetGroups(IList<GroupId> groupIds) {
            return Channel.GetGroups(groupIds);
        }

        public QueryPage<TaskInfo> NextTasks(PageProperties pageProperties) {
            return Channel.NextTasks(pageProperties);
        }

        public IList<TaskInfo> GetTasks(IList<TaskId> taskIds) {
            return Channel.GetTasks(taskIds);
        }

        /// <summary>
        /// Licenses come in two families, plain and Rvm, each updated either from payload bytes or
        /// from a serial string. GetLicenseContent and GetSerialContent take the same input types
        /// and return the same LicenseInfo type.
        /// </summary>
        public LicenseInfo UpdateLicense(byte[] payload) {
            return Channel.UpdateLicense(payload);
        }

        public LicenseInfo UpdateLicenseSerial(string serial) {
            return Channel.UpdateLicenseSerial(serial);
        }

        public LicenseInfo UpdateRvmLicense(byte[] payload) {
            return Channel.UpdateRvmLicense(payload);
        }

        public LicenseInfo UpdateRvmLicenseSerial(string serial) {
            return Channel.UpdateRvmLicenseSerial(serial);
        }

        public void SetFactoryPolicy(DesktopPolicy desktopPolicy) {
            Channel.SetFactoryPolicy(desktopPolicy);
        }

        /// <summary>
        /// Returns the PolicyIdentifier the service creates. AssignPolicy, UpdatePolicyInfo,
        /// GetPolicyInfo and RemovePolicies take that type.
        /// </summary>
        public PolicyIdentifier AddPolicy(DesktopPolicy desktopPolicy, string name, string description) {
            return Channel.AddPolicy(desktopPolicy, name, description);
        }

        public void AssignPolicy(IList<PvdId> pvdIds, PolicyIdentifier policyIdentifier) {
            Channel.AssignPolicy(pvdIds, policyIdentifier);
        }

        /// <summary>
        /// Same signature as AssignPolicy, forwarded to the Reference contract member.
        /// </summary>
        public void AssignPolicyToReference(IList<PvdId> pvdIds, PolicyIdentifier policyIdentifier) {
            Channel.AssignPolicyToReference(pvdIds, policyIdentifier);
        }

        public PolicyInfo GetPolicyInfo(PolicyIdentifier policyIdentifier) {
            return Channel.GetPolicyInfo(policyIdentifier);
        }

        public DesktopPolicy GetPolicyContent(PolicyIdentifier policyIdentifier) {
            return Channel.GetPolicyContent(policyIdentifier);
        }
        
        public IList<DesktopPolicy> GetAllPolicyContent() {
            return Channel.GetAllPolicyContent();
        }

        public BiRules GetBiRulesContent(BIRulesId biRulesId) {
            return Channel.GetBiRulesContent(biRulesId);
        }

        public LicenseInfo GetLicenseContent(byte[] data) {
            return Channel.GetLicenseContent(data);
        }

        public LicenseInfo GetSerialContent(string serial) {
            return Channel.GetSerialContent(serial);
        }

        public LicenseInfo GetLicenseInfo() {
            return Channel.GetLicenseInfo();
        }

        public IList<BaseImageInfo> ListHighestVersionLayerHighestVersionBaseImagesPerBiidUsingUpgradeCodesFromDevice(ContainerId deviceId) {
            return Channel.ListHighestVersionLayerHighestVersionBaseImagesPerBiidUsingUpgradeCodesFromDevice(deviceId);
        }

        public void RemovePolicies(IList<PolicyIdentifier> policyIdentifiers) {
            Channel.RemovePolicies(policyIdentifiers);
        }

        public string GetNetworkSavingsReport() {
            return Channel.GetNetworkSavingsReport();
        }

        public string GetCommonServerConfig() {
            return Channel.GetCommonServerConfig();
        }

        public string GetBandwidthLimitingConfig() {
            return Channel.GetBandwidthLimitingConfig();
        }

        /// <summary>
        /// loadPermissions is sent as given. The proxy does not fill in permissions when it is
        /// false.
        /// </summary>
        public IList<RoleInfo> ListRoles(bool loadPermissions) {
            return Channel.ListRoles(loadPermissions);
        }

        public RoleId AddRole(string name, string description) {
            return Channel.AddRole(name, description);
        }

        /// <summary>
        /// The bool result is the service's. A false result is not turned into an exception, and
        /// the same holds for RemoveGroups, RemoveCollection and RemoveFolder.
        /// </summary>
        public bool RemoveRole(RoleId roleId) {
            return Channel.RemoveRole(roleId);
        }

        public void UpdateRoleInfo(RoleId roleId, string name, string description) {
            Channel.UpdateRoleInfo(roleId, name, description);
        }

        public bool SetRolePermissions(RoleId roleId, PermissionsListInfo permissions) {
            return Channel.SetRolePermissions(roleId, permissions);
        }

        /// <summary>
        /// Returns the new GroupId. RemoveGroups and GetGroups take that type.
        /// </summary>
        public GroupId AddGroup(string name, RoleId roleId) {
            return Channel.AddGroup(name, roleId);
        }

        public bool RemoveGroups(IList<GroupId> groupIds) {
            return Channel.RemoveGroups(groupIds);
        }

        /// <summary>
        /// Returns a list of TaskInfo rather than void, so removal progress is read from the
        /// returned tasks.
        /// </summary>
        public IList<TaskInfo> RemovePvds(IList<PvdId> pvdIds) {
            return Channel.RemovePvds(pvdIds);
        }

        public IList<TaskInfo> RemoveReferencePvds(IList<PvdId> pvdIds) {
            return Channel.RemoveReferencePvds(pvdIds);
        }

        public void AckEvents(IList<EventId> ids, bool ack) {
            Channel.AckEvents(ids, ack);
        }

        public DashBoardInfo DashboardStats() {
            return Channel.DashboardStats();
        }

        /// <summary>
        /// level is a free string, not parsed here, so an unknown name is handled by the service.
        /// </summary>
        public void SetLogLevel(string level) {
            Channel.SetLogLevel(level);
        }

        public void UpdateLogParameters() {
            Channel.UpdateLogParameters();
        }

        public void DumpServerInfo(string dumpArgs) {
            Channel.DumpServerInfo(dumpArgs);
        }

        /// <summary>
        /// The certificate subject name and issuer name are adjacent strings, so a swap compiles.
        /// serverBindPort is sent without a range check, so values outside 0 to 65535 are not
        /// caught here.
        /// </summary>
        public void SetSslParameters(int serverId, bool useSslTransport, int serverBindPort, string findCertificateBySubjectName, string findCertificateByIssuerName) {
            Channel.SetSslParameters(serverId, useSslTransport, serverBindPort, findCertificateBySubjectName, findCertificateByIssuerName);
        }

        /// <summary>
        /// Returns the new CollectionId. The filter can later be replaced through
        /// UpdateCollectionInfo.
        /// </summary>
        public CollectionId AddCollection(string name, string description, FilterExpression filter) {
            return Channel.AddCollection(name, description, filter);
        }

        public void UpdateCollectionInfo(CollectionId id, string name, string description, FilterExpression filterExpression) {
            Channel.UpdateCollectionInfo(id, name, description, filterExpression);
        }

        public bool RemoveCollection(CollectionId collectionId) {
            return Channel.RemoveCollection(collectionId);
        }

        public void AddCvdsToCollection(CollectionId collectionId, IList<PvdId> pvds) {
            Channel.AddCvdsToCollection(collectionId, pvds);
        }

        public void RemoveCvdsFromCollection(CollectionId collectionId, IList<PvdId> pvds) {
            Channel.RemoveCvdsFromCollection(collectionId, pvds);
        }

        public IList<CollectionInfo> ListAllCollections() {
            return Channel.ListAllCollections();
        }

        public QueryPage<CollectionInfo> NextCollections(PageProperties pageProperties) {
            return Channel.NextCollections(pageProperties);
        }

        /// <summary>
        /// NextCollectionsWithCount and GetCollectionsWithCount mirror NextCollections and
        /// GetCollections and return the same CollectionInfo type. They forward to separate
        /// contract members.
        /// </summary>
        public QueryPage<CollectionInfo> NextCollectionsWithCount(PageProperties pageProperties) {
            return Channel.NextCollectionsWithCount(pageProperties);
        }

        public IList<CollectionInfo> GetCollections(IList<CollectionId> ids) {
            return Channel.GetCollections(ids);
        }

        public IList<CollectionInfo> GetCollectionsWithCount(IList<CollectionId> ids) {
            return Channel.GetCollectionsWithCount(ids);
        }

        /// <summary>
        /// biId is nullable, and null is sent as null. version, layerType and licenseKeys go
        /// through unchanged, and the result is a TaskInfo to follow.
        /// </summary>
        public TaskInfo CaptureLayer(PvdId pvdId, int? biId, string name, string description, ImageVersion version,
            LayerType layerType, IList<LicenseKey> licenseKeys) {
            return Channel.CaptureLayer(pvdId, biId, name, description, version, layerType, licenseKeys);
        }

        /// <summary>
        /// Overloads GetBaseImage(ImageIdentifier) with a lookup by name and version. C# picks the
        /// overload by argument count, so neither shadows the other.
        /// </summary>
        public BaseImageInfo GetBaseImage(string name, ImageVersion version) {
            return Channel.GetBaseImage(name, version);
        }

        public QueryPage<ManagementCvdInfo> NextCollectionCvds(CollectionId collectionId, PageProperties pageProperties) {
            return Channel.NextCollectionCvds(collectionId, pageProperties);
        }

        /// <summary>
        /// isBaseImage and layerStatus are sent together with the int biId, so one member serves
        /// two kinds of image lookup as the flag selects.
        /// </summary>
        public QueryPage<ManagementCvdInfo> NextBiImageCvds(PageProperties pageProperties, int biId, LayerStatus layerStatus, bool isBaseImage) {
            return Channel.NextBiImageCvds(pageProperties, biId, layerStatus, isBaseImage);
        }

        public QueryPage<PvdId> NextCollectionCvdIds(CollectionId collectionId, PageProperties pageProperties) {
            return Channel.NextCollectionCvdIds(collectionId, pageProperties);
        }

        /// <summary>
        /// Returns the service's int count. Counting here does not fetch the elements themselves.
        /// </summary>
        public int CountCollectionElements(CollectionId collectionId) {
            return Channel.CountCollectionElements(collectionId);
        }

        public IList<CollectionInfo> ListCvdStaticCollections(PvdId id) {
            return Channel.ListCvdStaticCollections(id);
        }

        public bool AssignCollectionPolicy(CollectionId collectionId, PolicyIdentifier policyIdentifier) {
            return Channel.AssignCollectionPolicy(collectionId, policyIdentifier);
        }

        public void EnableBranchReflector(IList<ContainerId> containerIds, bool enabled) {
            Channel.EnableBranchReflector(containerIds, enabled);
        }

        public void PauseBranchReflector(IList<ContainerId> containerIds, bool paused) {
            Channel.PauseBranchReflector(containerIds, paused);
        }

        /// <summary>
        /// cacheSizeInGb and maxConnections are sent unconverted, so 50 reaches the service as 50.
        /// subnets is an array that may be empty; that case is not checked here.
        /// </summary>
        public void ConfigureBranchReflector(ContainerId containerId, int maxConnections, int cacheSizeInGb, string[] subnets, string cacheDrive) {
            Channel.ConfigureBranchReflector(containerId, maxConnections, cacheSizeInGb, subnets, cacheDrive);
        }

        public void SetMaxConnections(int serverId, int connections) {
            Channel.SetMaxConnections(serverId, connections);
        }

        public void AddVolume(string name, string path, string description) {
            Channel.AddVolume(name, path, description);
        }

        /// <summary>
        /// Returns a list of EventId, whereas AddVolume returns nothing, so import problems can be
        /// fetched through GetEvents.
        /// </summary>
        public IList<EventId> ImportVolume(string volumeName, string volumePath, string volumeDesciption, PolicyIdentifier uploadPolicyId) {
            return Channel.ImportVolume(volumeName, volumePath, volumeDesciption, uploadPolicyId);
        }

        public void ExportVolume(int volumeId) {
            Channel.ExportVolume(volumeId);
        }

        public TaskInfo CloneLayers(int volumeId, IList<ImageIdentifier> layers) {
            return Channel.CloneLayers(volumeId, layers);
        }

        /// <summary>
        /// The tool address is given as a separate host string and int port. Nothing here joins or
        /// validates them, and the result is a TaskInfo.
        /// </summary>
        public TaskInfo ExportSystemSettings(string exportToolIp, int exportToolPort) {
            return Channel.ExportSystemSettings(exportToolIp, exportToolPort);
        }

        public TaskInfo ImportSystemSettings(string importToolIp, int importToolPort) {
            return Channel.ImportSystemSettings(importToolIp, importToolPort);
        }

        public void UpdateVolumeInfo(int id, string name, string path, string description) {
            Channel.UpdateVolumeInfo(id, name, path, description);
        }

        public void MountVolumes(IList<int> id) {
            Channel.MountVolumes(id);
        }

        public void SetVolumeUserState(IList<int> volumeIds, VolumeUserState state) {
            Channel.SetVolumeUserState(volumeIds, state);
        }

        /// <summary>
        /// Pairs with ForceRemoveVolume: this returns problems for the same volumeId without
        /// removing anything.
        /// </summary>
        public IList<ValidationProblem> ValidateForceRemoveVolume(int volumeId) {
            return Channel.ValidateForceRemoveVolume(volumeId);
        }

        public TaskInfo ForceRemoveVolume(int volumeId) {
            return Channel.ForceRemoveVolume(volumeId);
        }

        /// <summary>
        /// UnmountVolumes and ForceUnmountVolumes share a signature, so the caller picks the force
        /// variant explicitly.
        /// </summary>
        public void UnmountVolumes(IList<int> volumeIds) {
            Channel.UnmountVolumes(volumeIds);
        }

        public void ForceUnmountVolumes(IList<int> volumeIds) {
            Channel.ForceUnmountVolumes(volumeIds);
        }

        /// <summary>
        /// One call starts or stops every listed server, as the start flag selects.
        /// </summary>
        public void StartStopServer(IList<int> serverId, bool start) {
            Channel.StartStopServer(serverId, start);
        }

        public void RemoveServers(IList<int> serverIds) {
            Channel.RemoveServers(serverIds);
        }

        public void RemoveGatewayServers(IList<int> gatewayServerIds) {
            Channel.RemoveGatewayServers(gatewayServerIds);
        }

        public void UpdateGatewayStatus(GatewayServerNode node) {
            Channel.UpdateGatewayStatus(node);
        }

        /// <summary>
        /// Returns a Dictionary of string keys to string values. GetConfigParamsByGroup narrows it
        /// by group name, and GetConfigParam reads one key.
        /// </summary>
        public Dictionary<string, string> GetConfigParams() {
            return Channel.GetConfigParams();
        }


        public Dictionary<string, string> GetConfigParamsByGroup(string group) {
            return Channel.GetConfigParamsByGroup(group);
        }

        /// <summary>
        /// Returns problems as data rather than throwing, so a non-empty list means the service
        /// reported issues with the given parameters.
        /// </summary>
        public IList<ValidationProblem> SetConfigParams(Dictionary<string, string> configParams) {
            return Channel.SetConfigParams(configParams);
        }

        /// <summary>
        /// The password travels as a plain string argument. Its protection on the wire depends on
        /// the security settings of the configured binding.
        /// </summary>
        public IList<ValidationProblem> ValidateDomainCredentials(string user, string password) {
            return Channel.ValidateDomainCredentials(user, password);
        }

        public string GetConfigParam(string key) {
            return Channel.GetConfigParam(key);
        }

        public IList<WorkQueueEntityInfo> ListWorkQueueEntities() {
            return Channel.ListWorkQueueEntities();
        }

        public AdData ListAdData() {
            return Channel.ListAdData();
        }

        public IList<AdGroupInfo> ListAdGroups(ContainerId containerId) {
            return Channel.ListAdGroups(containerId);
        }

        /// <summary>
        /// Returns one TaskInfo list for the removal, while ForceRemoveVolume returns a single
        /// TaskInfo.
        /// </summary>
        public IList<TaskInfo> RemoveVolumes(IList<int> ids) {
            return Channel.RemoveVolumes(ids);
        }

        /// <summary>
        /// All listed PvdIds go to the one target volumeId in a single task.
        /// </summary>
        public TaskInfo MoveCvdVolume(IList<PvdId> pvds, int volumeId) {
            return Channel.MoveCvdVolume(pvds, volumeId);
        }

        public TaskInfo ArchiveCvd(IList<PvdId> cvdIds) {
            return Channel.ArchiveCvd(cvdIds);
        }

        public TaskInfo ArchiveReferenceCvd(IList<PvdId> cvdIds) {
            return Channel.ArchiveReferenceCvd(cvdIds);
        }

        /// <summary>
        /// Takes the base image first and the container second, the reverse of
        /// ValidateCreateReferenceCvdFromBi.
        /// </summary>
        public TaskInfo CreateReferenceCvdFromBi(ImageIdentifier baseImageIdentifier, ContainerId containerId, PolicyIdentifier policyIdentifier) {
            return Channel.CreateReferenceCvdFromBi(baseImageIdentifier, containerId, policyIdentifier);
        }

        public void RestartContainers(IList<ContainerId> containerIds) {
            Channel.RestartContainers(containerIds);
        }

        public void RestartCollection(IList<CollectionId> collectionIds) {
            Channel.RestartCollection(collectionIds);
        }

        /// <summary>
        /// Returns the report bytes in the requested ReportFormat. GetReportData returns a
        /// ReportData object for the same ReportId instead.
        /// </summary>
        public byte[] GetReportContent(ReportId reportId, ReportFormat reportFormat) {
            return Channel.GetReportContent(reportId,reportFormat);
        }

        public ReportData GetReportData(ReportId reportId) {
            return Channel.GetReportData(reportId);
        }

        /// <summary>
        /// The Generate members return a ReportId rather than content, so the report is read later
        /// through GetReportContent or GetReportData.
        /// </summary>
        public ReportId GenerateModuleReport(string name, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedLayerIdentifiers,
            IList<ImageIdentifier> removedLayerIdentifiers, IList<PvdId> pvdIds, IList<CollectionId> collectionIds) {
            return Channel.GenerateModuleReport(name, biIdentifier, addedLayerIdentifiers, removedLayerIdentifiers, pvdIds, collectionIds);
        }

        public ReportId GenerateDeviceHardwareReport(string reportName, IList<PvdId> pvdIds, IList<CollectionId> collectionIds) {
            return Channel.GenerateDeviceHardwareReport(reportName, pvdIds, collectionIds);
        }

        public ReportId GenerateServerStorageReport(string name, IList<int> volumeIds) {
            return Channel.GenerateServerStorageReport(name, volumeIds);
        }

        public ReportId GenerateProgramFileCvdDiffReport(string reportName, ImageIdentifier biId, IList<ImageIdentifier> addedLayerIdentifiers,
            IList<ImageIdentifier> removedLayerIdentifiers, IList<PvdId> cvdIds, IList<CollectionId> collectionIds) {
            return Channel.GenerateProgramFileCvdDiffReport(reportName, biId, addedLayerIdentifiers, removedLayerIdentifiers, cvdIds, collectionIds);
        }

        public ReportId GenerateCvdIntegrityReport(string reportName, PvdId cvdId, CvdIntegrityMode integrityMode) {
            return Channel.GenerateCvdIntegrityReport(reportName, cvdId, integrityMode);
        }

        /// <summary>
        /// Returns a ScheduleResult, whereas GenerateCvdIntegrityReport returns a ReportId for the
        /// same inputs.
        /// </summary>
        public ScheduleResult GenerateWebCvdIntegrityReport(string reportName, PvdId cvdId, CvdIntegrityMode integrityMode) {
            return Channel.GenerateWebCvdIntegrityReport(reportName, cvdId, integrityMode);
        }

        public ReportId GenerateLayerIntegrityReport(string reportName, ImageIdentifier layerId, int volumeId) {
            return Channel.GenerateLayerIntegrityReport(reportName, layerId, volumeId);
        }

        /// <summary>
        /// The template is identified by Guid, not by one of the typed id wrappers.
        /// </summary>
        public ReportId GenerateSystemTemplateReport(string reportName, Guid templateGuid) {
            return Channel.GenerateSystemTemplateReport(reportName, templateGuid);
        }
        public void DeleteReports(IList<ReportId> reportsId) {
            Channel.DeleteReports(reportsId);
        }

        /// <summary>
        /// Declared to return IQueryPage&lt;AlarmInfo&gt;, not the QueryPage&lt;T&gt; class the
        /// other paging members return.
        /// </summary>
        public IQueryPage<AlarmInfo> NextAlarms(PageProperties pageProperties) {
            return Channel.NextAlarms(pageProperties);
        }

        public IList<AlarmInfo> GetAlarms(IList<AlarmId> alarmIds) {
            return Channel.GetAlarms(alarmIds);
        }

        public AlarmInfo GetCvdAlarm(PvdId pvdId) {
            return Channel.GetCvdAlarm(pvdId);
        }

        public AlarmInfo GetAlarmInfo(AlarmId alarmId) {
            return Channel.GetAlarmInfo(alarmId);
        }

        public IList<ManagementCvdInfo> GetProblematicCvds(IList<PvdId> pvdIds) {
            return Channel.GetProblematicCvds(pvdIds);
        }

        /// <summary>
        /// Problematic Cvds follow the usual trio of paging, PageOf and batch lookup, all returning
        /// ManagementCvdInfo.
        /// </summary>
        public QueryPage<ManagementCvdInfo> GetProblematicCvdsPageOf(PageProperties pageProperties, PvdId cvdId) {
            return Channel.GetProblematicCvdsPageOf(pageProperties, cvdId);
        }

        public QueryPage<ManagementCvdInfo> NextProblematicCvds(PageProperties pageProperties) {
            return Channel.NextProblematicCvds(pageProperties);
        }

        /// <summary>
        /// The whole limit list goes in one call. GetSubnetBandwidthLimits returns a separate type
        /// that adds usage.
        /// </summary>
        public void UpdateSubnetBandwidthLimits(IList<SubnetBandwidthLimitInfo> limits)
        {
            Channel.UpdateSubnetBandwidthLimits(limits);
        }

        public IList<SubnetBandwidthLimitInfoWithUsage> GetSubnetBandwidthLimits()
        {
            return Channel.GetSubnetBandwidthLimits();
        }

        public bool IsCeipInstalled() {
            return Channel.IsCeipInstalled();
        }

        public CeipInfo GetCeipInfo() {
            return Channel.GetCeipInfo();
        }

        /// <summary>
        /// Takes the CeipInfo shape that GetCeipInfo returns, so read, edit and send back works
        /// without conversion.
        /// </summary>
        public bool SetCeip(CeipInfo info) {
            return Channel.SetCeip(info);
        }

        /// <summary>
        /// entityId is nullable and info is a string-to-string dictionary. Both go through
        /// unchanged, including null.
        /// </summary>
        public void CeipRecord(string featureName, long? entityId, Dictionary<string, string> info) {
            Channel.CeipRecord(featureName, entityId, info);
        }

        public QueryPage<WebReportContainer> NextWebReportContainers(PageProperties pageProperties) {
            return Channel.NextWebReportContainers(pageProperties);
        }

        public ReportData GetScheduleReportData(int reportId, ReportType type) {
            return Channel.GetScheduleReportData(reportId, type);
        }

        public void GetProbHandlerResult(ContainerId deviceId) {
            Channel.GetProbHandlerResult(deviceId);
        }
        /// <summary>
        /// Returns a stream for the listed ids. As with ReportingGenerateReport, the caller must
        /// dispose it.
        /// </summary>
        public Stream DownloadReports(IList<long> reportIds) {
            return Channel.DownloadReports(reportIds);
        }

        public StatisticEntityMap GetEntities() {
            return Channel.GetEntities();
        }

        /// <summary>
        /// pageSize is sent unconverted and without a range check.
        /// </summary>
        public StatisticsCollectorWrapper GetStatistics(int pageSize) {
            return Channel.GetStatistics(pageSize);
        }

        /// <summary>
        /// timeStamp is sent as given, without conversion to UTC, so the caller decides its
        /// DateTimeKind. PruneStatistics takes its timestamp the same way.
        /// </summary>
        public StatisticsCollectorWrapper GetFilteredStatistics(int pageSize, DateTime timeStamp) {
            return Channel.GetFilteredStatistics(pageSize, timeStamp);
        }

        public string PruneStatistics(DateTime timeStamp) {
            return Channel.PruneStatistics(timeStamp);
        }

        public ActiveDirectoryEntity GetActiveDirectoryUserByUsername(string username) {
            return Channel.GetActiveDirectoryUserByUsername(username);
        }

        public void DumpQueuesContents() {
            Channel.DumpQueuesContents();
        }

        /// <summary>
        /// The proxy keeps no state between PrepareForCvdFixMode and FinishCvdFixMode, so pairing
        /// them for one PvdId is up to the caller.
        /// </summary>
        public string PrepareForCvdFixMode(PvdId cvdId) {
            return Channel.PrepareForCvdFixMode(cvdId);
        }

        /// <summary>
        /// The Signature type is written with its full namespace because its namespace is not
        /// imported. leaveSuspended and the two signature lists are sent unchanged.
        /// </summary>
        public void FinishCvdFixMode(PvdId cvdId, bool leaveSuspended, IList<Ralsalia.Common.Signatures.Signature> dataSignatures, IList<Ralsalia.Common.Signatures.Signature> metaSignatures) {
            Channel.FinishCvdFixMode(cvdId, leaveSuspended, dataSignatures, metaSignatures);
        }

        public void FinishLayerFixMode(ImageIdentifier imageIdentifier, IList<Ralsalia.Common.Signatures.Signature> dataSignatures, IList<Ralsalia.Common.Signatures.Signature> metaSignatures) {
            Channel.FinishLayerFixMode(imageIdentifier, dataSignatures, metaSignatures);
        }

        public void UpdateCvdComment(PvdId cvdId, string comment) {
            Channel.UpdateCvdComment(cvdId, comment);
        }

        public TaskInfo CollectSysReports(IList<ContainerId> containerIds, SysreportCollectionInfo sysreportCollectionInfo) {
            return Channel.CollectSysReports(containerIds, sysreportCollectionInfo);
        }

        public TaskInfo CollectServerSysReport(int serverId, SysreportCollectionInfo sysreportCollectionInfo) {
            return Channel.CollectServerSysReport(serverId, sysreportCollectionInfo);
        }

        /// <summary>
        /// path is a string sent as given and is not resolved here. keepFolderStructure and
        /// folderId go with it, and progress comes back as a TaskInfo.
        /// </summary>
        public TaskInfo ImportDrivers(string path, FolderId folderId, bool keepFolderStructure) {
            return Channel.ImportDrivers(path, folderId, keepFolderStructure);
        }

        /// <summary>
        /// Returns nothing, so any rejection of the name can only reach the caller as an exception
        /// from the service.
        /// </summary>
        public void ValidateFolderName(string name, FolderId parentFolder) {
            Channel.ValidateFolderName(name, parentFolder);
        }

        /// <summary>
        /// Returns the new FolderId. AddDriversToFolder, RenameFolder and RemoveFolder take that
        /// type.
        /// </summary>
        public FolderId AddFolder(string name, FolderId parentFolder) {
            return Channel.AddFolder(name, parentFolder);
        }

        public bool RemoveFolder(FolderId folderId) {
            return Channel.RemoveFolder(folderId);
        }

        public void RenameFolder(FolderId folderId, string name) {
            Channel.RenameFolder(folderId, name);
        }

        public IList<FolderInfo> ListAllFolders() {
            return Channel.ListAllFolders();
        }

        public IList<FolderInfo> ListFolders(FolderId folderId) {
            return Channel.ListFolders(folderId);
        }

        public IList<FolderInfo> ListProfileFolders(ProfileId profileId) {
            return Channel.ListProfileFolders(profileId);
        }

        public void AddDriversToFolder(FolderId folderId, IList<DriverId> drivers) {
            Channel.AddDriversToFolder(folderId, drivers);
        }

        public void RemoveDriversFromFolder(FolderId folderId, IList<DriverId> drivers) {
            Channel.RemoveDriversFromFolder(folderId, drivers);
        }

        public QueryPage<DriverInfo> NextFolderDrivers(FolderId folderId, PageProperties pageProperties) {
            return Channel.NextFolderDrivers(folderId, pageProperties);
        }

        public void DeleteDrivers(IList<DriverId> ids) {
            Channel.DeleteDrivers(ids);
        }

        public QueryPage<ProfileInfo> NextProfiles(PageProperties pageProperties) {
            return Channel.NextProfiles(pageProperties);
        }

        public IList<ProfileInfo> GetProfiles(IList<ProfileId> profileIds) {
            return Channel.GetProfiles(profileIds);
        }

        /// <summary>
        /// Profiles link a filter to folders. AddProfile takes both, while UpdateProfileFolders and
        /// UpdateProfileFilter change one each.
        /// </summary>
        public ProfileId AddProfile(string name, string description, FilterExpression filterExpression, IList<FolderId> folderIds) {
            return Channel.AddProfile(name, description, filterExpression, folderIds);
        }

        public void UpdateProfileInfo(ProfileId profileId, string name, string description) {
            Channel.UpdateProfileInfo(profileId, name, description);
        }

        public void UpdateProfileFolders(ProfileId profileId, IList<FolderId> folderIds) {
            Channel.UpdateProfileFolders(profileId, folderIds);
        }

        public void UpdateProfileFilter(ProfileId profileId, FilterExpression filterExpression) {
            Channel.UpdateProfileFilter(profileId, filterExpression);
        }

        public void RemoveProfiles(IList<ProfileId> profileIds) {
            Channel.RemoveProfiles(profileIds);
        }

        /// <summary>
        /// Removes by name, while RemoveProfiles removes by ProfileId list.
        /// </summary>
        public void RemoveProfileByName(string profileName) {
            Channel.RemoveProfileByName(profileName);
        }

        /// <summary>
        /// Cancel, pause and resume share one signature over a TaskId list, so the member name
        /// alone selects the action.
        /// </summary>
        public void CancelTasks(IList<TaskId> taskIds) {
            Channel.CancelTasks(taskIds);
        }

        public void PauseTasks(IList<TaskId> taskIds) {
            Channel.PauseTasks(taskIds);
        }

        public void ResumeTasks(IList<TaskId> taskIds) {
            Channel.ResumeTasks(taskIds);
        }

        public TaskInfo MoveServiceFiles(int volumeId) {
            return Channel.MoveServiceFiles(volumeId);
        }

        public void MoveSis2Data(int serverId, string newVolume) {
            Channel.MoveSis2Data(serverId, newVolume);
        }

        /// <summary>
        /// Takes long assignment ids, the type used by GetAssignments.
        /// </summary>
        public void CancelLayerAssignments(IList<long> assignmentIds) {
            Channel.CancelLayerAssignments(assignmentIds);
        }

        public ContainerDriverInfo GetContainerProfileInfo(ContainerId containerId) {
            return Channel.GetContainerProfileInfo(containerId);
        }

        /// <summary>
        /// One enabled flag applies to every listed driver.
        /// </summary>
        public void SetDriverEnabled(IList<DriverId> driverIds, bool enabled) {
            Channel.SetDriverEnabled(driverIds, enabled);
        }

        public void SetDriverLibrary(IList<PvdId> pvdIds) {
            Channel.SetDriverLibrary(pvdIds);
        }

        /// <summary>
        /// Returns CollectionsAssignmentValidationResut, not the per-Cvd result lists that the
        /// Pvd-based Validate members return.
        /// </summary>
        public CollectionsAssignmentValidationResut ValidateCollectionMigration(IList<CollectionId> collectionIds, DomainInfo domainInfo, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers) {
            return Channel.ValidateCollectionMigration(collectionIds, domainInfo, biIdentifier, appLayerIdentifiers);
        }

        public CollectionsAssignmentValidationResut ValidateEnforceAllCollectionLayers(IList<CollectionId> collectionIds) {
            return Channel.ValidateEnforceAllCollectionLayers(collectionIds);
        }

        public CollectionsAssignmentValidationResut ValidateCollectionBiAssignment(IList<CollectionId> collectionIds, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedLayerIdentifiers, IList<ImageIdentifier> removedLayerIdentifiers, bool downloadOnly) {
            return Channel.ValidateCollectionBiAssignment(collectionIds, biIdentifier, addedLayerIdentifiers, removedLayerIdentifiers, downloadOnly);
        }

        public CollectionsAssignmentValidationResut ValidateSetCollectionDriverLibrary(IList<CollectionId> collectionIds) {
            return Channel.ValidateSetCollectionDriverLibrary(collectionIds);
        }

        public void SetDriverLibraryForReference(IList<PvdId> pvdIds) {
            Channel.SetDriverLibraryForReference(pvdIds);
        }

        public IList<AssignmentCompatibilityValidationResult> ValidateSetDriverLibrary(IList<PvdId> pvdIds) {
            return Channel.ValidateSetDriverLibrary(pvdIds);
        }

        public void AllowWebAccess(IList<PvdId> pvdIds, bool isAllowed) {
            Channel.AllowWebAccess(pvdIds, isAllowed);
        }

        /// <summary>
        /// The Apply members take either a TaskId or a list of long assignment ids, plus
        /// onlyCompleted. ApplyLayerDownloadAssignment returns a list of TaskInfo where the others
        /// return one.
        /// </summary>
        public TaskInfo ApplyMigrationTask(TaskId taskId, bool onlyCompleted) {
            return Channel.ApplyMigrationTask(taskId, onlyCompleted);
        }

        public TaskInfo ApplyProvisionTask(TaskId taskId, bool onlyCompleted) {
            return Channel.ApplyProvisionTask(taskId, onlyCompleted);
        }

        public TaskInfo ApplyMigrationAssignment(IList<long> ids, bool onlyCompleted) {
            return Channel.ApplyMigrationAssignment(ids, onlyCompleted);
        }

        public TaskInfo ApplyProvisioningAssignment(IList<long> ids, bool onlyCompleted) {
            return Channel.ApplyProvisioningAssignment(ids, onlyCompleted);
        }

        public TaskInfo ApplyLayerDownloadTask(TaskId taskId, bool onlyCompleted) {
            return Channel.ApplyLayerDownloadTask(taskId, onlyCompleted);
        }

        public IList<TaskInfo> ApplyLayerDownloadAssignment(IList<long> ids, bool onlyCompleted) {
            return Channel.ApplyLayerDownloadAssignment(ids, onlyCompleted);
        }

        /// <summary>
        /// Returns CvdUserBinding values. UpdateCvdUser takes one such binding back together with
        /// the PvdId.
        /// </summary>
        public IList<CvdUserBinding> ListCvdUsers(PvdId cvdId) {
            return Channel.ListCvdUsers(cvdId);
        }

        public void UpdateCvdUser(PvdId cvdId, CvdUserBinding updatedBinding) {
            Channel.UpdateCvdUser(cvdId, updatedBinding);
        }

        public TaskInfo BiLessRebase(ContainerId containerId, PvdId pvdId, DomainInfo domainInfo, bool allowDecrypted) {
            return Channel.BiLessRebase(containerId, pvdId, domainInfo, allowDecrypted);
        }

        public AssignmentCompatibilityValidationResult ValidateCaptureLayer(ContainerId containerId, LayerType layerType)
        {
            return Channel.ValidateCaptureLayer(containerId, layerType);
        }

        /// <summary>
        /// Starts a multi-call import. The proxy keeps no session state, so the returned int must
        /// be carried by the caller into UsmtOpenFile, UsmtTransferFileData and then
        /// UsmtFinishImport or UsmtCancelImport.
        /// </summary>
        public int UsmtStartImport() {
            return Channel.UsmtStartImport();
        }

        /// <summary>
        /// This and UsmtTransferFileData each carry a data block and an isLast flag. The proxy does
        /// not split data, so chunk size is the caller's choice and each chunk must fit the
        /// binding's message size.
        /// </summary>
        public int UsmtOpenFile(int sessionId, string path, byte[] data, bool isLast) {
            return Channel.UsmtOpenFile(sessionId, path, data, isLast);
        }

        /// <summary>
        /// fileId is the int returned by UsmtOpenFile for the same sessionId. The proxy does not
        /// pair them.
        /// </summary>
        public void UsmtTransferFileData(int sessionId, int fileId, byte[] data, bool isLast) {
            Channel.UsmtTransferFileData(sessionId, fileId, data, isLast);
        }

        public void UsmtFinishImport(int sessionId) {
            Channel.UsmtFinishImport(sessionId);
        }

        public void UsmtCancelImport(int sessionId) {
            Channel.UsmtCancelImport(sessionId);
        }

        /// <summary>
        /// Both Usmt lookups take the same OSVersion. GetUsmtFolderPath returns only a path string.
        /// </summary>
        public UsmtInfo GetUsmtInfo(OSVersion osVersion) {
            return Channel.GetUsmtInfo(osVersion);
        }

        public string GetUsmtFolderPath(OSVersion osVersion) {
            return Channel.GetUsmtFolderPath(osVersion);
        }

        public AssignmentAndDriveCompatibilityValidationResult ValidateBiLessRebase(ContainerId containerId, PvdId pvdId,
            DomainInfo domainInfo) {
            return Channel.ValidateBiLessRebase(containerId, pvdId, domainInfo);
        }


        public IList<LicenseKey> GetBiLicenseKeys(ImageIdentifier biIdentifier) {
            return Channel.GetBiLicenseKeys(biIdentifier);
        }

        /// <summary>
        /// Takes the LicenseKey list shape that GetBiLicenseKeys returns, so keys can be read,
        /// edited and written back.
        /// </summary>
        public void SetBiLicenseKeys(ImageIdentifier biIdentifier, IList<LicenseKey> keys) {
            Channel.SetBiLicenseKeys(biIdentifier, keys);
        }

        public string[] GetBranchReflectorSubnets(ContainerId containerId)
        {
            return Channel.GetBranchReflectorSubnets(containerId);
        }

        public IList<ContainerInfo> GetPotentialBranchReflectors(ContainerId deviceId) {
            return Channel.GetPotentialBranchReflectors(deviceId);
        }

        /// <summary>
        /// The provisioning validations mirror the three provisioning members above. Each takes the
        /// matching inputs without policy or volume and returns per-item results.
        /// </summary>
        public IList<AssignmentCompatibilityValidationResult> ValidateDeviceProvisioning(
            IList<ContainerId> containerIds,
            ImageIdentifier imageIdentifier, DomainInfo domainInfo) {
            return Channel.ValidateDeviceProvisioning(containerIds, imageIdentifier, domainInfo);
        }

        public IList<AssignmentCompatibilityValidationResult> ValidateBiWithAppLayersProvisioning(
            IList<ContainerId> containerIds, ImageIdentifier imageIdentifier, IList<ImageIdentifier> appLayerIdentifiers, DomainInfo domainInfo) {
            return Channel.ValidateBiWithAppLayersProvisioning(containerIds, imageIdentifier, appLayerIdentifiers, domainInfo);
        }

        public IList<AssignmentCompatibilityValidationResult> ValidateBiWithAppLayersAndDomainInfoProvisioning(
            IList<ContainerIdDomainInfoPair> devPairs, ImageIdentifier imageIdentifier, IList<ImageIdentifier> appLayerIdentifiers) {
            return Channel.ValidateBiWithAppLayersAndDomainInfoProvisioning(devPairs, imageIdentifier, appLayerIdentifiers);
        }

        public IList<AssignmentCompatibilityValidationResult> ValidateLayerGroupProvisioning(
            IList<ContainerId> containerIds, LayerGroupId layerGroupId, ImageIdentifier imageIdentifier, IList<ImageIdentifier> appLayerIdentifiers, DomainInfo domainInfo) {
            return Channel.ValidateLayerGroupProvisioning(containerIds, layerGroupId, imageIdentifier, appLayerIdentifiers, domainInfo);
        }

        /// <summary>
        /// Pairs with ForceUploadPendingAssignmentDevice, which takes the same device and Cvd ids.
        /// </summary>
        public AssignmentAndDriveCompatibilityValidationResult ValidateForceUploadPendingAssignmentDevice(ContainerId deviceId, PvdId cvdId) {
            return Channel.ValidateForceUploadPendingAssignmentDevice(deviceId, cvdId);
        }

        public TaskInfo ForceUploadPendingAssignmentDevice(ContainerId deviceId, PvdId cvdId) {
            return Channel.ForceUploadPendingAssignmentDevice(deviceId, cvdId);
        }

        public IList<BaseImageInfo> GetAppLayers(PvdId cvdId) {
            return Channel.GetAppLayers(cvdId);
        }

        public IList<BaseImageInfo> GetAllEligibleAppLayers() {
            return Channel.GetAllEligibleAppLayers();
        }

        public IList<BaseImageInfo> GetAppLayersForCvds(IList<PvdId> cvdIds) {
            return Channel.GetAppLayersForCvds(cvdIds);
        }

        public IList<TimelineInfo> GetTimelineForCvd(PvdId cvdId, DateTime startTime, DateTime endTime) {
            return Channel.GetTimelineForCvd(cvdId, startTime, endTime);
        }

        /// <summary>
        /// Both limits are sent as given. With 10 and 5 the service receives 10 and 5, and the
        /// proxy trims nothing.
        /// </summary>
        public IList<UserCvdQuickSearchInfo> HandleUserCvdQuickSearch(string userInput, int maxNumOfUsers, int maxNumOfCvdsPerUser) {
            return Channel.HandleUserCvdQuickSearch(userInput, maxNumOfUsers, maxNumOfCvdsPerUser);
        }

        public AssignmentCompatibilityValidationResult ValidateStartAppLayerCapture(ContainerId deviceId) {
            return Channel.ValidateStartAppLayerCapture(deviceId);
        }

        /// <summary>
        /// Takes a policy and volume, while ValidateStartAppLayerCapture takes only the device.
        /// </summary>
        public TaskInfo StartAppLayerCapture(ContainerId containerId, PolicyIdentifier policyId, int volumeId) {
            return Channel.StartAppLayerCapture(containerId, policyId, volumeId);
        }

        public IList<ManagementCvdInfo> GetAssociatedCvds(TaskId taskId) {
            return Channel.GetAssociatedCvds(taskId);
        }

        public bool ValidateCvdCouldBeFinalized(PvdId referenceCvd) {
            return Channel.ValidateCvdCouldBeFinalized(referenceCvd);
        }

        public IList<BaseImageAssignedInfo> GetBiAssignedStatus(IList<PvdId> cvdIds) {
            return Channel.GetBiAssignedStatus(cvdIds);
        }

        /// <summary>
        /// The AssignStatus queries take either PvdId or CollectionId lists and return
        /// BaseImageInfo in both cases.
        /// </summary>
        public IList<BaseImageInfo> GetAppLayersWithAssignStatusForCvds(IList<PvdId> cvdIds) {
            return Channel.GetAppLayersWithAssignStatusForCvds(cvdIds);
        }

        public IList<BaseImageInfo> GetAppLayersWithAssignStatusForCollections(IList<CollectionId> collectionIds) {
            return Channel.GetAppLayersWithAssignStatusForCollections(collectionIds);
        }

        public IList<LicenseKey> GetLicenseKeysFromCharacteristicsIfExist(ContainerId containerId, ImageIdentifier previousBiVersion) {
            return Channel.GetLicenseKeysFromCharacteristicsIfExist(containerId, previousBiVersion);
        }
        public IList<BaseImageInfo> GetUpdateCandidateAppLayersForDevice(ContainerId deviceId) {
            return Channel.GetUpdateCandidateAppLayersForDevice(deviceId);
        }

        /// <summary>
        /// licenseKeys is a string array here, whereas CaptureLayer takes LicenseKey objects.
        /// </summary>
        public TaskInfo ImportVirtualDisk(string virtualDiskPath, string appLayerName, int volumeId, string[] licenseKeys) {
            return Channel.ImportVirtualDisk(virtualDiskPath, appLayerName, volumeId, licenseKeys);
        }

        public QueryPage<CombinedMgmtNode> NextManagementServerNodes(PageProperties pageProperties) {
            return Channel.NextManagementServerNodes(pageProperties);
        }

        public IList<MongoServerNodeInfo> GetAllMongoServerNodes() {
            return Channel.GetAllMongoServerNodes();
        }

        public IList<AppCaptureTaskInfo> GetAppCaptureTasks(IList<TaskId> taskIds) {
            return Channel.GetAppCaptureTasks(taskIds);
        }

        public QueryPage<LayerGroupInfo> NextLayerGroups(PageProperties pageProperties) {
            return Channel.NextLayerGroups(pageProperties);
        }

        public IList<LayerGroupInfo> ImportLayerGroups(IList<LayerGroupInfo> groups) {
            return Channel.ImportLayerGroups(groups);
        }

        /// <summary>
        /// Turns raw content bytes into LayerGroupInfo values, the type ImportLayerGroups accepts,
        /// so its output can be passed straight on.
        /// </summary>
        public IList<LayerGroupInfo> GetLayerGroupInfo(byte[] content) {
            return Channel.GetLayerGroupInfo(content);
        }

        /// <summary>
        /// Returns a single int for the whole list, while the task-based form returns an
        /// ApplyLayersTaskData object.
        /// </summary>
        public int GetNumberOfCvdsWithOngoingAssignmentsCount(IList<PvdId> cvdIds) {
            return Channel.GetNumberOfCvdsWithOngoingAssignmentsCount(cvdIds);
        }

        public ApplyLayersTaskData GetNumberOfCvdsWithOngoingAssignmentsCountForTasks(IList<TaskId> taskIds) {
            return Channel.GetNumberOfCvdsWithOngoingAssignmentsCountForTasks(taskIds);
        }
        /// <summary>
        /// Preferences are string keys and values. A missing key is handled by the service, since
        /// the proxy does no lookup of its own.
        /// </summary>
        public string GetUserPreferenceParam(string key) {
            return Channel.GetUserPreferenceParam(key);
        }
        public void SetUserPreferenceParam(string key, string value) {
            Channel.SetUserPreferenceParam(key, value);
        }

        #endregion
    }
}
