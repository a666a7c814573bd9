namespace Ralsalia.Server.Common.Management.Server.Server.Modules {
    using System.Collections.Generic;
    using System.Linq;
    using Ralsalia.Common;
    using Ralsalia.Common.ConfigEnvironments;
    using Ralsalia.Common.Events;
    using Ralsalia.Common.Filter;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.Common;
    using Ralsalia.Server.Common.Database;
    using Ralsalia.Server.Common.Entities;

    /// <summary>
    /// The admin calls that set a flag or a setting on devices, CVDs and servers, each one
    /// update over the storage operations, and the device and driver reads beside them.
    /// </summary>
    public partial class AdminApiLogic : IAdminApiLogic {

        /// <summary>
        /// A disabled branch reflector is also cleared from the devices that used it.
        /// </summary>
        public void EnableBranchReflector(IList<ContainerId> containerIds, bool proxy) {
            var majorCode = proxy ? ServerEventMajorCode.ENABLE_PROXY_FAILED : ServerEventMajorCode.DISABLE_PROXY_FAILED;
            storage.RunUpdate(s => {
                IList<Container> containers = commonStorageOperations.GetContainers(s, containerIds);
                validate.ValidateContainerExists(containerIds, containers, majorCode);
                if (!proxy) {
                    commonStorageOperations.ResetBranchReflectorReference(s, containerIds);
                }
                EnableBranchReflectorAndNotify(containers, proxy);
            });
        }

        public void PauseBranchReflector(IList<ContainerId> containerIds, bool paused) {
            var majorCode = paused ? ServerEventMajorCode.PAUSE_PROXY_FAILED : ServerEventMajorCode.RESUME_PROXY_FAILED;
            storage.RunUpdate(s => {
                IList<Container> containers = commonStorageOperations.GetContainers(s, containerIds);
                validate.ValidateContainerExists(containerIds, containers, majorCode);
                managementStorageOperations.PauseBranchReflector(containers, paused);
                taskCreator.SendContainerMessage(containers, MessageQueue.MessageType.WakeupDevice);
            });
        }

        /// <summary>
        /// Disallowing suspends the devices, as DeviceProvisioning does for its run; allowing
        /// resumes them.
        /// </summary>
        public void AllowNetworkOperations(IList<ContainerId> containerIds, bool allow) {
            if (!allow) {
                serverCommonEnvironment.GetDeviceOperations().SuspendDevices(containerIds);
                return;
            }
            storage.RunUpdate(s => {
                foreach (var container in commonStorageOperations.GetContainers(s, containerIds)) {
                    commonStorageOperations.SetContainerState(s, container.ContainerId, ContainerMode.Resumed);
                }
            });
        }

        public void AllowCollectionNetworkOperations(IList<CollectionId> collectionIds, bool allow) {
            var cvds = storage.RunQuery(s => collectionStorageOperations.GetCollectionCvds(s, collectionIds));
            AllowNetworkOperations(cvds.Where(cvd => cvd.Container != null).Select(cvd => cvd.Container.ContainerId).ToList(), allow);
        }

        public string[] GetBranchReflectorSubnets(ContainerId containerId) {
            return storage.RunQuery(s => commonStorageOperations.GetBranchReflectorSubnets(s, containerId));
        }

        /// <summary>
        /// The reflectors a device would be offered, matched as the server matches them.
        /// </summary>
        public IList<ContainerInfo> GetPotentialBranchReflectors(ContainerId deviceId) {
            bool includeSites = ConfigEnvironment.GetConfigBool("branchPeersIncludeAdSite", true);
            bool noFallback = ConfigEnvironment.GetConfigBool("branchPeersNoFallbackToServer", false);
            return storage.RunQuery(s => commonStorageOperations.GetMatchingBranchReflectors(s, deviceId, includeSites, noFallback)
                .Select(container => container.ToContainerInfo()).ToList());
        }

        public MiniServerStatus GetServerStatus() {
            return new MiniServerStatus {
                PendingContainers = dashboardAgent.GetData().PendingActivationDevices,
                ProblematicCvds = storage.RunQuery(s => managementStorageOperations.CountProblematicCvds(s)),
                TotalServers = dashboardAgent.TotalServers(),
                ServersUp = dashboardAgent.ServersUp()
            };
        }

        public void AllowWebAccess(IList<PvdId> pvdIds, bool isAllowed) {
            var majorCode = isAllowed ? ServerEventMajorCode.ALLOW_WEB_ACCESS_FAILED : ServerEventMajorCode.BLOCK_WEB_ACCESS_FAILED;
            storage.RunUpdate(s => {
                IList<Pvd> pvds = managementStorageOperations.GetCvds(s, pvdIds);
                validate.ValidateCvdsExists(pvdIds, pvds, majorCode);
                foreach (var pvd in pvds) {
                    managementStorageOperations.AllowWebAccess(pvd, isAllowed);
                }
            });
        }

        /// <summary>
        /// Each user profile of the CVD as the binding UpdateCvdUser writes.
        /// </summary>
        public IList<CvdUserBinding> ListCvdUsers(PvdId cvdId) {
            return storage.RunQuery(s => commonStorageOperations.FetchCvdUsers(s, cvdId)
                .Select(p => new CvdUserBinding { LocalUser = p.LocalUserName, LocalUserSid = p.LocalSid, WebAccessUser = p.ActivationUserName })
                .ToList());
        }

        public void SetSslParameters(int serverId, bool useSslTransport, int serverBindPort, string findCertificateBySubjectName, string findCertificateByIssuerName) {
            storage.RunUpdate(s => managementStorageOperations.SetSslParameters(s, serverId, useSslTransport, serverBindPort,
                findCertificateBySubjectName, findCertificateByIssuerName));
        }

        /// <summary>
        /// Each server is deleted with its bandwidth allocations, as RemoveGatewayServers deletes
        /// gateway servers; an id no server has is passed over.
        /// </summary>
        public void RemoveServers(IList<int> serverIds) {
            storage.RunUpdate(s => {
                foreach (int id in serverIds) {
                    var node = commonStorageOperations.GetServerNodeById(s, id);
                    if (node != null) {
                        commonStorageOperations.RemoveServerBandwidthAllocations(s, id);
                        s.Delete(node);
                    }
                }
            });
        }

        public IList<AdGroup> ListDeviceAdGroups(ContainerId containerId) {
            return storage.RunQuery(s => managementStorageOperations.ListDeviceADGroups(s, containerId));
        }

        public IQueryPage<Driver> NextDrivers(FolderId folderId, PageProperties pageProperties) {
            return storage.RunQuery(s => pagingStorageOperations.NextDrivers(s, folderId, pageProperties));
        }

        public IQueryPage<Pvd> NextBiImageCvds(PageProperties pageProperties, int biId, LayerStatus layerStatus, bool isBaseImage) {
            return storage.RunQuery(s => pagingStorageOperations.NextPvds(s, pageProperties, biId, layerStatus, isBaseImage));
        }

        public IQueryPage<Pvd> NextBiPreviousVersionCvds(ImageIdentifier baseImageIdentifier, PageProperties pageProperties) {
            return storage.RunQuery(s => pagingStorageOperations.NextBIPreviousVersionCvds(s, baseImageIdentifier, false, pageProperties));
        }

        public IQueryPage<Pvd> NextBiPreviousVersionReferenceCvds(ImageIdentifier baseImageIdentifier, PageProperties pageProperties) {
            return storage.RunQuery(s => pagingStorageOperations.NextBIPreviousVersionCvds(s, baseImageIdentifier, true, pageProperties));
        }
    }
}
