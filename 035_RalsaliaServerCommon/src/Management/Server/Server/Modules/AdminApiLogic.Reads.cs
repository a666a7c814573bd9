namespace Ralsalia.Server.Common.Management.Server.Server.Modules {
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;
    using Ralsalia.Common;
    using Ralsalia.Common.Events;
    using Ralsalia.Common.Filter;
    using Ralsalia.Common.Logger;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.Common;
    using Ralsalia.Server.Common.Database;
    using Ralsalia.Server.Common.Entities;
    using Ralsalia.Server.Common.Management.Server.Server.License;

    /// <summary>
    /// The reads of the admin API's lists and details (servers, volumes, collections, audit
    /// events, policies, layers, roles, reports, profiles, folders), each one query over the
    /// storage operations.
    /// </summary>
    public partial class AdminApiLogic : IAdminApiLogic {

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(AdminApiLogic));

        public IList<ServerNode> GetServers(IList<long> ids) {
            return storage.RunQuery(s => pagingStorageOperations.GetServers(s, ids)).AsList();
        }

        public IList<GatewayServerNode> GetGatewayServers(IList<long> ids) {
            return storage.RunQuery(s => pagingStorageOperations.GetGatewayServers(s, ids)).AsList();
        }

        public IQueryPage<VolumeWithCvdCount> NextVolumes(PageProperties pageProperties) {
            return storage.RunQuery(s => pagingStorageOperations.NextVolumes(s, pageProperties));
        }

        public IList<VolumeWithCvdCount> GetVolumes(IList<int> ids) {
            return storage.RunQuery(s => pagingStorageOperations.GetVolumes(s, ids)).AsList();
        }

        public IList<Collection> ListAllCollections() {
            return storage.RunQuery(s => managementStorageOperations.ListCollectionsSortedByName(s));
        }

        public IQueryPage<CollectionWithCvdCount> NextCollections(PageProperties pageProperties) {
            return storage.RunQuery(s => pagingStorageOperations.NextCollections(s, pageProperties));
        }

        public IQueryPage<CollectionWithCount> NextCollectionsWithCount(PageProperties pageProperties) {
            return storage.RunQuery(s => pagingStorageOperations.NextCollectionsWithCount(s, pageProperties));
        }

        public IList<CollectionWithCvdCount> GetCollections(IList<CollectionId> ids) {
            return storage.RunQuery(s => managementStorageOperations.GetCollectionsWithCvdCount(s, ids));
        }

        public IList<CollectionWithCount> GetCollectionsWithCount(IList<CollectionId> ids) {
            return storage.RunQuery(s => managementStorageOperations.GetCollectionsWithCount(s, ids));
        }

        public IQueryPage<Pvd> NextCollectionCvds(CollectionId collectionId, PageProperties pageProperties) {
            return storage.RunQuery(s => pagingStorageOperations.NextPvds(s, collectionId, pageProperties));
        }

        public int CountCollectionElements(CollectionId collectionId) {
            return storage.RunQuery(s => collectionStorageOperations.CountCollectionElements(s, collectionId));
        }

        public IList<CollectionWithCvdCount> ListCvdStaticCollections(PvdId cvdId) {
            return storage.RunQuery(s => managementStorageOperations.ListCollections(s, cvdId));
        }

        public IQueryPage<AuditEvent> NextAuditEvents(PageProperties pageProperties) {
            return storage.RunQuery(s => pagingStorageOperations.NextAuditEvents(s, pageProperties));
        }

        public IList<AuditEvent> GetAuditEvents(IList<long> ids) {
            return storage.RunQuery(s => pagingStorageOperations.GetAuditEvents(s, ids)).AsList();
        }

        public string GetEventException(EventId id) {
            return storage.RunQuery(s => managementStorageOperations.GetEventException(s, id));
        }

        public PolicyWithCvdCount GetPolicyInfo(PolicyIdentifier policyIdentifier) {
            return storage.RunQuery(s => commonStorageOperations.GetPolicyWithCvdCountByIdentifier(s, policyIdentifier, true));
        }

        public DesktopPolicy GetPolicyContent(PolicyIdentifier policyIdentifier) {
            return policiesStore.GetPolicyContent(policyIdentifier);
        }

        public IList<DesktopPolicy> GetAllPolicyContent() {
            return policiesStore.GetAllPolicyContent();
        }

        public IList<PolicyWithCvdCount> GetPolicyVersions(int policyId, ImageVersion maxVersion) {
            return storage.RunQuery(s => managementStorageOperations.GetPolicyVersionsWithCvds(s, policyId, maxVersion));
        }

        public ImageVersion GetLatestPolicyVersion(int policyId) {
            var policy = storage.RunQuery(s => managementStorageOperations.GetLatestPolicy(s, policyId, false));
            return policy == null ? null : policy.GetVersion();
        }

        public IList<BaseImageWithCvdCount> GetBiVersions(int biId, ImageVersion maxVersion) {
            return storage.RunQuery(s => managementStorageOperations.GetBiVersionsWithCvds(s, biId, maxVersion));
        }

        public Version GetServerVersion() {
            return VersionUtils.GetServerVersion();
        }

        public IList<Role> ListRoles(bool loadPermissions) {
            return storage.RunQuery(s => managementStorageOperations.ListRoles(s, loadPermissions)).AsList();
        }

        public IQueryPage<Report> NextReports(PageProperties pageProperties) {
            return storage.RunQuery(s => pagingStorageOperations.NextReports(s, pageProperties));
        }

        public IQueryResult<Report> GetReports(IList<ReportId> reportIds) {
            return storage.RunQuery(s => pagingStorageOperations.GetReports(s, reportIds));
        }

        public IQueryPage<Profile> NextProfiles(PageProperties pageProperties) {
            return storage.RunQuery(s => pagingStorageOperations.NextProfiles(s, pageProperties));
        }

        public IQueryResult<Profile> GetProfiles(IList<ProfileId> ids) {
            return storage.RunQuery(s => pagingStorageOperations.GetProfiles(s, ids));
        }

        public IList<Folder> ListAllFolders() {
            return storage.RunQuery(s => managementStorageOperations.ListFolders(s));
        }

        public IList<Folder> ListFolders(FolderId folderId) {
            return storage.RunQuery(s => managementStorageOperations.ListFolders(s, folderId));
        }

        public IList<Folder> ListProfileFolders(ProfileId profileId) {
            return storage.RunQuery(s => managementStorageOperations.ListProfileFolders(s, profileId));
        }

        public AgentInformation GetContainerAgentInfo(ContainerId containerId) {
            return storage.RunQuery(s => managementStorageOperations.GetContainerAgentInfo(s, containerId));
        }

        public IList<SubTransaction> NextSubTransactions(TransactionId aggregated, PageProperties pageProperties) {
            return storage.RunQuery(s => pagingStorageOperations.NextSubTransactions(s, aggregated, pageProperties)).Elements;
        }

        public IList<SubTransaction> ListPvdSubTransactions(PvdId pvdId) {
            return storage.RunQuery(s => managementStorageOperations.ListCvdSubTransactions(s, pvdId)).AsList();
        }

        public ContainerCharacteristics GetContainerCharacteristics(ContainerId containerId) {
            return storage.RunQuery(s => managementStorageOperations.GetContainerCharacteristics(s, containerId));
        }

        /// <summary>
        /// The installed license as the license manager reports it.
        /// </summary>
        public LicenseInfo GetLicenseInfo() {
            var licenseManager = ManagementEnvironment.LicenseManager;
            return new LicenseInfo(licenseManager.ExpirationDate, licenseManager.CvdNumber, licenseManager.LicenseType,
                licenseManager.Edition, licenseManager.KeyType, licenseManager.Serial);
        }

        public LicenseInfo GetLicenseContent(byte[] data) {
            return ReadLicenseContent(new LicenseData(data));
        }

        public LicenseInfo GetSerialContent(string serial) {
            return ReadLicenseContent(new LicenseData(serial));
        }

        /// <summary>
        /// What a license holds, read without installing it; one the manager does not read is
        /// refused as UpdateLicense refuses it.
        /// </summary>
        private LicenseInfo ReadLicenseContent(LicenseData license) {
            var licenseManager = ManagementEnvironment.LicenseManager;
            DateTime endTime;
            int cvds;
            LicenseType licenseType;
            string comment, edition;
            if (!licenseManager.GetLicenseInfo(license, out endTime, out cvds, out licenseType, out comment, out edition)) {
                throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(
                    ServerEventMajorCode.ADD_LICENSE_FAILED, ServerEventMinorCode.INVALID_LICENSE));
            }
            return new LicenseInfo(endTime, cvds, licenseType, edition, licenseManager.KeyType, licenseManager.Serial);
        }

        public IList<WorkQueueEntity> ListWorkQueue() {
            return storage.RunQuery(s => commonStorageOperations.ListWorkQueue(s));
        }
    }
}
