/*
 * Exposes administrative operations as a WCF service, where each instance method first demands a
 * role through PrincipalPermission and then hands a deferred call to InternalAdminApi to Executor,
 * mostly through RunLicensed and in two cases through RunNonLicensed. The static part owns the
 * service host's lifecycle under one shared lock. PublishServer rebuilds the authenticator,
 * permissions store and AD wrapper, closes the host belonging to the previous publisher, records
 * the caller as CurrentPublisher, initializes AdminApi and opens a new host. OpenHost builds its
 * authorization policy from those three freshly created components, so they must be assigned
 * before it runs.
 */
using MongoDB.Bson;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.IdentityModel.Policy;
using System.Security.Permissions;
using System.ServiceProcess;
using System.ServiceModel;
using System.ServiceModel.Description;
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Common.Filter;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Management.Server.Server;
using Ralsalia.Server.Common.Management.Server.Server.Security;
using log4net;
using ILogger = Ralsalia.Common.Logger.ILogger;
using Version = System.Version;

namespace Ralsalia.Server.Common.Management.Server.Server
{
    /// <summary>
    /// This class wraps the admin api, decorate it with a licence check.
    /// </summary>
    public partial class LicensedAdminApi : IAdminApi
    {
        /// <summary>
        /// Receives host close and fault events, endpoint details after a successful open, and the
        /// fatal error when opening fails.
        /// </summary>
        private static readonly ILogger logger = LogFactory.GetLogger(typeof (LicensedAdminApi));

        /// <summary>
        /// Serializes publishing and unpublishing; PublishServer calls UnpublishServer while
        /// holding it, which works because Monitor locks are reentrant on the same thread.
        /// </summary>
        private static readonly object padlock = new object();

        #region IAdminApi Members

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerBaseImages")]
        public IList<ManagementCvdInfo> GetAssociatedCvds(TaskId taskId)
        {
            // The lambda defers the internal call so Executor decides whether and how it runs; the
            // trailing arguments are handed to Executor separately from the closure.
            return Executor.RunLicensed(() => InternalAdminApi.GetAssociatedCvds(taskId), taskId);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerBaseImages")]
        public bool ValidateCvdCouldBeFinalized(PvdId referenceCvd)
        {
            return Executor.RunLicensed(() => InternalAdminApi.ValidateCvdCouldBeFinalized(referenceCvd), referenceCvd);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListBaseImages")]
        public IList<BaseImageAssignedInfo> GetBiAssignedStatus(IList<PvdId> cvdIds)
        {
            return Executor.RunLicensed(() => InternalAdminApi.GetBiAssignedStatus(cvdIds), cvdIds);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListBaseImages")]
        public IList<BaseImageInfo> GetAppLayersWithAssignStatusForCvds(IList<PvdId> cvdIds)
        {
            return Executor.RunLicensed(() => InternalAdminApi.GetAppLayersWithAssignStatusForCvds(cvdIds), cvdIds);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListBaseImages")]
        public IList<BaseImageInfo> GetAppLayersWithAssignStatusForCollections(IList<CollectionId> collectionIds)
        {
            return
                Executor.RunLicensed(() => InternalAdminApi.GetAppLayersWithAssignStatusForCollections(collectionIds),
                                     collectionIds);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListBaseImages")]
        public IList<LicenseKey> GetLicenseKeysFromCharacteristicsIfExist(ContainerId containerId, ImageIdentifier previousBiVersion)
        {
            return Executor.RunLicensed(() => InternalAdminApi.GetLicenseKeysFromCharacteristicsIfExist(containerId, previousBiVersion), containerId, previousBiVersion);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListBaseImages")]
        public IList<BaseImageInfo> GetUpdateCandidateAppLayersForDevice(ContainerId deviceId)
        {
            return Executor.RunLicensed(() => InternalAdminApi.GetUpdateCandidateAppLayersForDevice(deviceId), deviceId);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerBaseImages")]
        public TaskInfo ImportVirtualDisk(string virtualDiskPath, string appLayerName, int volumeId, string[] licenseKeys)
        {
            return Executor.RunLicensed(() => InternalAdminApi.ImportVirtualDisk(virtualDiskPath, appLayerName, volumeId, licenseKeys), virtualDiskPath, appLayerName, volumeId);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListLicense")]
        public QueryPage<CombinedMgmtNode> NextManagementServerNodes(PageProperties pageProperties)
        {
            return Executor.RunLicensed(() => InternalAdminApi.NextManagementServerNodes(pageProperties), pageProperties);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListLicense")]
        public IList<MongoServerNodeInfo> GetAllMongoServerNodes()
        {
            return Executor.RunLicensed(() => InternalAdminApi.GetAllMongoServerNodes());
        }       

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerBaseImages")]
        public IList<AppCaptureTaskInfo> GetAppCaptureTasks(IList<TaskId> taskIds)
        {
            // Unlike most neighbouring methods, no trailing arguments are given to Executor here,
            // so taskIds reaches only the closure.
            return Executor.RunLicensed(() => InternalAdminApi.GetAppCaptureTasks(taskIds));
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "ListBaseImages")]
        public QueryPage<LayerGroupInfo> NextLayerGroups(PageProperties pageProperties)
        {
            // Listing layer groups goes through the non-licensed path, while importing them and
            // reading group info from content below use the licensed one.
            return Executor.RunNonLicensed(() => InternalAdminApi.NextLayerGroups(pageProperties), pageProperties);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerBaseImages")]
        public IList<LayerGroupInfo> ImportLayerGroups(IList<LayerGroupInfo> groups)
        {
            return Executor.RunLicensed(() => InternalAdminApi.ImportLayerGroups(groups), groups);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerBaseImages")]
        public IList<LayerGroupInfo> GetLayerGroupInfo(byte[] content)
        {
            return Executor.RunLicensed(() => InternalAdminApi.GetLayerGroupInfo(content), content);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerCvds")]
        public int GetNumberOfCvdsWithOngoingAssignmentsCount(IList<PvdId> cvdIds)
        {
            return Executor.RunLicensed(() => InternalAdminApi.GetNumberOfCvdsWithOngoingAssignmentsCount(cvdIds),
                                        cvdIds);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "AdministerCvds")]
        public ApplyLayersTaskData GetNumberOfCvdsWithOngoingAssignmentsCountForTasks(IList<TaskId> taskIds)
        {
            return Executor.RunLicensed(() => InternalAdminApi.GetNumberOfCvdsWithOngoingAssignmentsCountForTasks(taskIds),
                                        taskIds);
        }

        /// <summary>
        /// Any principal holding the "Everyone" role passes this demand; reading a preference is
        /// non-licensed, whereas writing one below goes through RunLicensed.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "Everyone")]
        public string GetUserPreferenceParam(string key)
        {
            return Executor.RunNonLicensed(() => InternalAdminApi.GetUserPreferenceParam(key), key);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "Everyone")]
        public void SetUserPreferenceParam(string key, string value)
        {
            Executor.RunLicensed(() => InternalAdminApi.SetUserPreferenceParam(key, value), key, value);
        }

        /// <summary>
        /// Rebuilds the authentication parts, tears down a host opened earlier by whichever
        /// publisher last published, then opens a new one and moves CurrentPublisher to this
        /// caller.
        /// </summary>
        public static void PublishServer(object publisher)
        {
            lock (padlock)
            {
                // New instances on every publish mean the principals cache built in OpenHost
                // always works with the components created by this call.
                Authenticator = ManagementEnvironment.CreateAuthenticator();
                PermissionsStore = ManagementEnvironment.CreatePermissionsStore();
                AdWrapper = ManagementEnvironment.CreateAdWrapper();
                // Passes the previous publisher, so the old host is closed before a new one
                // replaces it; when CurrentPublisher is null the null check in UnpublishServer
                // makes this a no-op.
                UnpublishServer(CurrentPublisher);
                // Assigned only after the old host is closed, so that a later UnpublishServer from
                // this same caller matches and closes the new host.
                CurrentPublisher = publisher;
                AdminApi.Initialize();
                PublishedAdminApi = new AdminApi();
                // If opening throws, the exception leaves the lock, yet CurrentPublisher already
                // refers to this caller and WcfHost holds the host that failed to open.
                OpenHost();
            }
        }

        public static void UnpublishServer(object publisher)
        {
            lock (padlock)
            {
                // Compares references, so a caller that is no longer the current publisher cannot
                // close the host another publisher opened.
                if (publisher != null && publisher == CurrentPublisher)
                {
                    // Gives the host 100 milliseconds to close gracefully.
                    WcfHost.Close(TimeSpan.FromSeconds(0.1));
                    // Index 0 is the CustomAuthorizationPolicy that OpenHost installs as the only
                    // policy; it is read before WcfHost is cleared, and disposed only if it
                    // implements IDisposable.
                    var disposablePolicy = WcfHost.Authorization.ExternalAuthorizationPolicies[0] as IDisposable;
                    if (disposablePolicy != null)
                    {
                        disposablePolicy.Dispose();
                    }
                    WcfHost = null;
                    AdminApi.Shutdown(publisher);
                }
            }
        }

        private static void OpenHost()
        {
            // WCF creates LicensedAdminApi instances to serve requests, so each request reaches
            // the role-checked wrappers above.
            WcfHost = new ServiceHost(typeof(LicensedAdminApi));
            WcfHost.Closed += (sender, e) => logger.DebugFormat("closing  host:", sender, e);
            WcfHost.Faulted += (sender, e) => logger.ErrorFormat("host faulted:", sender, e);

            var policies =
                new List<IAuthorizationPolicy>
                    {
                        new CustomAuthorizationPolicy(new PrincipalsCache(Authenticator, PermissionsStore, AdWrapper))
                    };
            // The policy list is made read-only before being attached, and it holds exactly one
            // policy wrapping a PrincipalsCache over the current authenticator, permissions store
            // and AD wrapper.
            WcfHost.Authorization.ExternalAuthorizationPolicies = policies.AsReadOnly();
            // Custom mode lets WCF take the thread principal from the policy above, and that
            // principal is what each PrincipalPermission role demand checks.
            WcfHost.Authorization.PrincipalPermissionMode = PrincipalPermissionMode.Custom;

            try
            {
                // Description endpoints are read only after Open succeeds, so the log lists the
                // endpoints the host actually serves.
                WcfHost.Open();
                ServiceDescription sd = WcfHost.Description;
                foreach (ServiceEndpoint endpoint in sd.Endpoints)
                {
                    logger.InfoFormat("Endpoint - address:  {0}", endpoint.Address);
                    logger.InfoFormat("           binding:  {0}", endpoint.Binding.Name);
                    logger.InfoFormat("           contract: {0}", endpoint.Contract.Name);
                }
            }
            catch (Exception ex)
            {
                // Any failure while opening is treated as a server configuration error, logged as
                // fatal and reported as a critical management-service event.
                logger.Fatal("Error loading Server Config", ex);
                ManagementEnvironment.CreateServerEnvironment().EventLogger.ReportAndLogEvent(EventSeverity.Critical,
                    ServerEventMajorCode.DeviceManagementServiceState, ServerEventMinorCode.ManagementServiceFailure, ex);

                Console.WriteLine(ex);

                // Rethrowing lets the caller of PublishServer see the failure.
                throw;
            }
        }

        #endregion

        /// <summary>
        /// Binds an admin API to one gateway node so configuring that node can be run later through
        /// a parameterless call.
        /// </summary>
        private class Wrapper
        {
            private readonly IAdminApi api;
            private readonly GatewayServerNode node;
            /// <summary>
            /// Set only by Configure, from the out parameter of ConfigureGatewayServer, so it is
            /// meaningful only after Configure has run.
            /// </summary>
            public string message;

            public Wrapper(IAdminApi api, GatewayServerNode node)
            {
                this.api = api;
                this.node = node;
            }

            public bool Configure()
            {
                // Returns the success flag from ConfigureGatewayServer and stores its accompanying
                // message in the public field.
                return api.ConfigureGatewayServer(node, out message);
            }
        }
    }
}
