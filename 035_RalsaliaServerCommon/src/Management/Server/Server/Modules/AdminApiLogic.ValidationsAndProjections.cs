/*
 * Part of the admin API logic: it provisions devices, runs assignment validations, and wraps
 * storage queries, paging, bandwidth limits, CEIP settings and web reports. Provisioning suspends
 * the given devices and creates new CVDs for them. It then pairs each new CVD with the device's
 * domain info and hands the pairs to AssignBaseAndAppLayers before restoring the devices' mode.
 * The validation methods either chain through overloads or pass straight to the shared validation
 * object. Most other methods run one storage operation inside storage.RunQuery or RunUpdate, which
 * supplies the session each lambda receives.
 */
namespace Ralsalia.Server.Common.Management.Server.Server.Modules {
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using Ralsalia.Common;
    using Ralsalia.Common.Events;
    using Ralsalia.Common.Filter;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.Common;
    using Ralsalia.Server.Common.Database;
    using Ralsalia.Server.Common.Environments;
    using Ralsalia.Server.Common.Entities;
    using Ralsalia.Server.Common.Management.Server.Server.Validations;
    using Ralsalia.Server.Common.Stores;

    public partial class AdminApiLogic : IAdminApiLogic {

        #region Public Methods

        /// <summary>
        /// Builds the lookup from each device to its domain info, creates new CVDs for the devices
        /// while they are suspended, and starts the base image and layer assignment. The finally
        /// block restores the mode captured at suspension when AssignBaseAndAppLayers returns its
        /// Task, whether or not that task has completed. If CVD creation throws, the devices are
        /// still restored.
        /// </summary>
        public Task DeviceProvisioning(IList<ContainerIdDomainInfoPair> devicePairs,
                                       IList<ContainerId> blocked,
                                       ImageIdentifier biIdentifier,
                                       IList<ImageIdentifier> layers,
                                       PolicyIdentifier policyIdentifier,
                                       int volumeId,
                                       bool downloadOnly = false) {

            // ToDictionary throws on a repeated ContainerId, so duplicate devices fail here before
            // any device is suspended.
            var deviceDic = devicePairs.ToDictionary(p => p.ContainerId, p => p.DomainInfo);
            var containerIds = devicePairs.Select(x => x.ContainerId).ToList();

            var devOps = this.serverCommonEnvironment.GetDeviceOperations();
            // The returned state is kept so the finally block can put each device back into the
            // mode it had before, rather than into a fixed mode.
            var originalState = devOps.SuspendDevices(containerIds); // suspend devices to avoid race case

            try {
                // Each returned pair links one device to the CVD just created for it, and the next
                // steps rely on that link.
                var cvdToDevicePairs = this.cvdStore.AssignContainersToNewCvds(containerIds,
                    policyIdentifier, null, null, volumeId, false,
                    ActionFlags.ServerFlag, ServerEventMajorCode.ASSIGN_DEVICE);

                // These flags discard the existing domain info, mark the assignment as
                // provisioning and pass the caller's downloadOnly choice through.
                var flags = new AssignBiFlags() {
                    KeepDomainInfo = false,
                    Provisioning = true,
                    DownloadOnly = downloadOnly
                };

                // Looks up each device's domain info again by the DeviceId the store returned. A
                // device id absent from the input list would throw KeyNotFoundException. The new
                // CVD id is carried as PvdId.
                var pairs = cvdToDevicePairs.Select(p => new CvdIdDomainInfoPair() {
                    DomainInfo = deviceDic[p.DeviceId],
                    PvdId = p.CvdId
                }).ToList();

                // The empty PvdId list and the empty removed-layer list mean this call only adds
                // the given base image and layers to the new CVDs.
                return this.AssignBaseAndAppLayers(pairs, new List<PvdId>(), null, biIdentifier, layers, new List<ImageIdentifier>(), flags);
            }
            finally {
                devOps.RestoreDevicesMode(originalState);
            }
        }

        /// <summary>
        /// Overload chain: with no added layers this becomes ValidateBiAssignment(cvdIds, bi, []),
        /// which becomes ValidateLayersAssignment with no removed layers, which then fixes
        /// downloadOnly to false.
        /// </summary>
        public IList<AssignmentCompatibilityValidationResult> ValidateBiAssignment(IList<PvdId> cvdIds, ImageIdentifier biIdentifier) {
            return this.ValidateBiAssignment(cvdIds, biIdentifier, new List<ImageIdentifier>());
        }

        public IList<AssignmentCompatibilityValidationResult> ValidateBiAssignment(IList<PvdId> cvdIds, ImageIdentifier biIdentifier, IList<ImageIdentifier> addedLayerIdentifiers) {
            return this.ValidateLayersAssignment(cvdIds, biIdentifier, addedLayerIdentifiers, new List<ImageIdentifier>());
        }

        public IList<AssignmentCompatibilityValidationResult> ValidateLayersAssignment(IList<PvdId> cvdIds,
                                                                                       ImageIdentifier biIdentifier,
                                                                                       IList<ImageIdentifier> addedLayerIdentifiers,
                                                                                       IList<ImageIdentifier> removedLayerIdentifiers) {
            return this.ValidateLayersAssignment(cvdIds, biIdentifier, addedLayerIdentifiers, removedLayerIdentifiers, false);
        }

        public IList<AssignmentCompatibilityValidationResult> ValidateLayersAssignment(IList<PvdId> cvdIds,
                                                                                       ImageIdentifier biIdentifier,
                                                                                       IList<ImageIdentifier> addedLayerIdentifiers,
                                                                                       IList<ImageIdentifier> removedLayerIdentifiers,
                                                                                       bool downloadOnly) {
            // Only this overload in the chain reaches the validation object, so changes to shared
            // defaults belong in the overloads above.
            return this.validation.ValidateLayersAssignment(cvdIds, biIdentifier, addedLayerIdentifiers, removedLayerIdentifiers, downloadOnly);
        }

        public IList<AssignmentCompatibilityValidationResult> ValidateBiEnforcement(IList<PvdId> pvdIds) {
            // Forwards to the validation object's base layer enforcement check.
            return this.validation.ValidateBaseLayerEnforcement(pvdIds);
        }

        public IList<AssignmentCompatibilityValidationResult> ValidateBiAssignmentForDevice(IList<ContainerId> containerIds, ImageIdentifier biIdentifier, IList<ImageIdentifier> layerIdentifiers) {
            // Validates against containers rather than CVDs, passing the layer list as given.
            return this.validation.ValidateLayersAssignmentToDevice(containerIds, biIdentifier, layerIdentifiers);
        }

        public IList<AssignmentCompatibilityValidationResult> ValidateMigration(IList<CvdIdDomainInfoPair> migrationPairs, ImageIdentifier biIdentifier, IList<ImageIdentifier> appLayerIdentifiers) {
            // Migration validation always passes false for its final flag; callers cannot change
            // it here.
            return this.validation.ValidateMigration(migrationPairs, biIdentifier, appLayerIdentifiers, false);
        }

        public IList<AssignmentCompatibilityValidationResult> ValidateSetDriverLibrary(IList<PvdId> pvdIds) {
            // Forwards to the validation object's driver library check.
            return this.validation.ValidateSetDriverLibrary(pvdIds);
        }

        public Alarm GetAlarmInfo(AlarmId alarmId) {
            // Returns whatever GetAlarm yields for the id, read inside a storage query session.
            return this.storage.RunQuery(session => this.commonStorageOperations.GetAlarm(session, alarmId));
        }

        public Pvd GetCvdInfo(PvdId pvdId, bool isReference) {
            // Reads the CVD inside a storage query session by id alone.
            return this.storage.RunQuery(session => this.commonStorageOperations.GetCvd(session, pvdId));
        }

        public Container GetContainer(ContainerId containerId) {
            // The container reads and container paging pass IsolationLevel.ReadCommitted
            // explicitly; most other queries here use RunQuery's default isolation.
            return this.storage.RunQuery(s => this.commonStorageOperations.GetContainer(s, containerId), IsolationLevel.ReadCommitted);
        }

        public IQueryPage<Container> NextContainers(ContainerType type, PageProperties pageProperties) {
            return this.storage.RunQuery(s => this.pagingStorageOperations.NextContainers(s, type, pageProperties), IsolationLevel.ReadCommitted);
        }

        public IQueryPage<Container> GetContainersPageOf(ContainerType type, PageProperties pageProperties, ContainerId containerId) {
            return this.storage.RunQuery(s => this.pagingStorageOperations.GetContainersPageOf(s, type, pageProperties, containerId), IsolationLevel.ReadCommitted);
        }

        public IList<Container> GetContainers(IList<ContainerId> containerIds) {
            // AsList runs inside the lambda, so the list is built while the query session is open.
            return this.storage.RunQuery(s => this.pagingStorageOperations.GetContainers(s, containerIds).AsList(), IsolationLevel.ReadCommitted);
        }

        public IQueryPage<Event> NextEvents(PageProperties pageProperties) {
            return this.storage.RunQuery(s => this.pagingStorageOperations.NextEvents(s, pageProperties));
        }

        public IList<Event> GetEvents(IList<EventId> eventIds) {
            // Here AsList is applied to the value RunQuery returns, after the query call has
            // finished.
            return this.storage.RunQuery(s => this.pagingStorageOperations.GetEvents(s, eventIds)).AsList();
        }

        public IQueryPage<Alarm> NextAlarms(PageProperties pageProperties) {
            return this.storage.RunQuery(s => this.pagingStorageOperations.NextAlarms(s, pageProperties));
        }

        public IList<Alarm> GetAlarms(IList<AlarmId> alarmIds) {
            return this.storage.RunQuery(s => this.pagingStorageOperations.GetAlarms(s, alarmIds)).AsList();
        }

        public Alarm GetCvdAlarm(PvdId pvdId) {
            return this.storage.RunQuery(s => this.commonStorageOperations.GetCvdAlarm(s, pvdId));
        }

        public IEnumerable<Pvd> GetProblematicCvds(IList<PvdId> pvdIds) {
            // Returns the store's sequence as is, without converting it to a list.
            return this.storage.RunQuery(s => this.pagingStorageOperations.GetPvds(s, pvdIds));
        }

        public IQueryPage<Pvd> GetProblematicCvdsPageOf(PageProperties pageProperties, PvdId cvdId) {
            // The same three filters with the same flag values are added before both
            // problematic-CVD queries, so paging by position and paging forward see the same set
            // of CVDs.
            AddReferenceFilter(pageProperties, false);
            AddArchiveFilter(pageProperties, false);
            AddAlarmTriggeredFilter(pageProperties, true);
            // cvdId selects which page is returned, given the filtered set and the page
            // properties.
            return this.storage.RunQuery(s => this.pagingStorageOperations.GetPvdsPageOf(s, pageProperties, cvdId));
        }

        public IQueryPage<Pvd> NextProblematicCvds(PageProperties pageProperties) {
            AddReferenceFilter(pageProperties, false);
            AddArchiveFilter(pageProperties, false);
            AddAlarmTriggeredFilter(pageProperties, true);
            return this.storage.RunQuery(s => this.pagingStorageOperations.NextPvds(s, pageProperties));
        }

        public void UpdateSubnetBandwidthLimits(IList<SubnetBandwidthLimit> limits) {
            // Writes the whole limit list in one update call.
            this.storage.RunUpdate(s => this.commonStorageOperations.UpdateSubnetBandwidthLimits(s, limits));
        }

        public IList<SubnetBandwidthLimitInfoWithUsage> GetSubnetBandwidthLimits() {
            // Passes GetBandwidthLimits as a method group, then translates each stored limit into
            // its usage-carrying form after the query returns.
            return this.storage.RunQuery(this.commonStorageOperations.GetBandwidthLimits).Select(limit => Translate.ToSubnetBandwidthLimitInfoWithUsage(limit)).ToList();
        }

        public bool IsCeipInstalled() {
            return this.localServiceManager.IsServiceInstalled("MirageCEIPService");
        }

        public CeipInfo GetCeipInfo() {
            // The checks below use the same service name string, so changing it means changing
            // every call.
            var installed = this.localServiceManager.IsServiceInstalled("MirageCEIPService");
            if (!installed) {
                // For a service that is not installed, only Enabled is set; Vertical, Region and
                // Installed keep their defaults.
                return new CeipInfo { Enabled = false };
            }

            string vertical, region;
            this.ceipConfigWriter.ReadConfigure(out vertical, out region);
            return new CeipInfo {
                Enabled = this.localServiceManager.IsServiceRunning("MirageCEIPService"),
                Vertical = vertical,
                Region = region,
                Installed = true
            };
        }

        public bool SetCeip(CeipInfo info) {
            // On enable, the startup setting and the vertical and region values are written before
            // the service is started. On disable, only the startup setting changes, so the stored
            // vertical and region stay as they were.
            if (info.Enabled) {
                this.ceipConfigWriter.WriteStartupConfigure(true);
                this.ceipConfigWriter.WriteConfigure(info.Vertical, info.Region);
                this.localServiceManager.StartService("MirageCEIPService");
            }
            else {
                this.ceipConfigWriter.WriteStartupConfigure(false);
                this.localServiceManager.StopService("MirageCEIPService");
            }

            // The result reports whether the service is installed, not whether the start or stop
            // call took effect.
            return this.localServiceManager.IsServiceInstalled("MirageCEIPService");
        }

        public void CeipRecord(string featureName, long? entityId, Dictionary<string, string> info) {
            // Stores one record per call through a storage update.
            this.storage.RunUpdate(s => this.commonStorageOperations.AddCeipRecord(s, featureName, entityId, info));
        }
        #endregion

        public IList<WebReportContainer> GetWebReportContainersByType(IList<ReportType> types) {
            // Queries web report containers whose type is in the given list.
            return this.storage.RunQuery(s => this.commonStorageOperations.GetWebReportContainerListInTypes(s, types));
        }

        public WebReportContainer GetWebReportContainerById(int id) {
            // Reads a single web report container by its integer id.
            return this.storage.RunQuery(s => this.commonStorageOperations.GetWebReportContainerById(s, id));
        }


        /// <summary>
        /// Runs one separate query per container id and keys the results by that id. A repeated id
        /// makes Dictionary.Add throw after the earlier queries have already run. An empty list
        /// returns an empty dictionary.
        /// </summary>
        public IDictionary<int, IList<Report>> GetWebReportInstanceByContainer(IList<int> containerIds) {
            var rv = new Dictionary<int, IList<Report>>();
            for (var i = 0; i < containerIds.Count; i++) {
                // Copying the id into a local gives each lambda the value of its own iteration.
                var containerId = containerIds[i];
                rv.Add(containerId, this.storage.RunQuery(s => this.commonStorageOperations.GetWebReportInstancesByContainer(s, containerId)));
            }
            return rv;
        }

        #region Schedule Reports

        public ReportData GetScheduleReportData(int reportId, ReportType type) {
            // Schedule reports come from the environment's schedule report store, not from the
            // storage query path used elsewhere in this file.
            var scheduleReportStore = ManagementEnvironment.GetScheduleReportStore();
            return scheduleReportStore.FetchScheduleReport(reportId, type);

        }
        #endregion

        public IQueryPage<WebReportContainer> NextWebReportContainers(PageProperties pageProperties) {
           // Pages forward through web report containers.
           return this.storage.RunQuery(s => this.pagingStorageOperations.NextWebReportContainers(s, pageProperties));
        }

        public IQueryPage<DataTransaction> NextTransactions(PageProperties pageProperties) {
            // Pages forward through transactions.
            return this.storage.RunQuery(s => this.pagingStorageOperations.NextTransactions(s, pageProperties));
        }

        public IQueryPage<QueryProjectionsResult> GetTransactionProjections(PageProperties pageProperties) {
            // Transaction projections come back as generic projection rows, paged by the given
            // properties.
            return this.storage.RunQuery(s => this.pagingStorageOperations.GetTransactionProjections(s, pageProperties));
        }

        public IQueryPage<QueryProjectionsResult> GetSubTransactionProjections(PageProperties pageProperties) {
            // Sub-transaction projections come back as the same generic projection row type.
            return this.storage.RunQuery(s => this.pagingStorageOperations.GetSubTransactionProjections(s, pageProperties));
        }

        public IQueryPage<QueryProjectionsResult> GetAssignmentProjections(PageProperties pageProperties) {
            // Assignment projections use the same paged projection shape.
            return this.storage.RunQuery(s => this.pagingStorageOperations.GetAssignmentProjections(s, pageProperties));
        }
        
        public IQueryPage<QueryProjectionsResult> GetDisconnectInfo(PageProperties pageProperties, int hoursBack) {
            // hoursBack is passed unchanged to the store, which decides how it limits the
            // disconnect data.
            return this.storage.RunQuery(s => this.pagingStorageOperations.GetDisconnectInfo(s, pageProperties, hoursBack));
        }

        public IQueryPage<QueryProjectionsResult> GetEventProjections(PageProperties pageProperties) {
            // Event projections use the same paged projection shape.
            return this.storage.RunQuery(s => this.pagingStorageOperations.GetEventProjections(s, pageProperties));
        }

        public IQueryPage<QueryProjectionsResult> GetContainerProjections(PageProperties pageProperties, ContainerType containerType) {
            // The store method takes the container type before the page properties, the reverse of
            // this method's parameters.
            return this.storage.RunQuery(s => this.pagingStorageOperations.GetContainerProjections(s, containerType, pageProperties));
        }

        public IQueryPage<QueryProjectionsResult> GetCvdProjections(PageProperties pageProperties) {
            // CVD projections use the same paged projection shape.
            return this.storage.RunQuery(s => this.pagingStorageOperations.GetCvdProjections(s, pageProperties));
        }

        public IList<DataTransaction> GetTransactions(IList<TransactionId> transactionIds) {
            // AsList is applied after the query returns, as in the other id-list lookups.
            return this.storage.RunQuery(s => this.pagingStorageOperations.GetTransactions(s, transactionIds)).AsList();
        }

        public IQueryPage<Driver> NextDrivers(PageProperties pageProperties) {
            // Pages forward through drivers.
            return this.storage.RunQuery(s => this.pagingStorageOperations.NextDrivers(s, pageProperties));
        }

        public IList<Driver> GetDrivers(IList<DriverId> driverIds) {
            // Fetches drivers by id and returns them as a list.
            return this.storage.RunQuery(s => this.pagingStorageOperations.GetDrivers(s, driverIds)).AsList();
        }

        public IQueryPage<PolicyWithCvdCount> NextPolicies(PageProperties pageProperties) {
            // Each policy page entry carries a CVD count alongside the policy.
            return this.storage.RunQuery(s => this.pagingStorageOperations.NextPolicies(s, pageProperties));
        }

        public IList<PolicyWithCvdCount> GetPolicies(IList<int> policyIds) {
            // Policies are looked up by plain integer ids, unlike the typed ids used for other
            // entities here.
            return this.storage.RunQuery(s => this.pagingStorageOperations.GetPolicies(s, policyIds)).AsList();
        }
    }
}
