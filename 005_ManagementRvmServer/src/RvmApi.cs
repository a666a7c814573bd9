/*
 * Hosts a WCF service in which each operation first checks a role on the caller and then forwards
 * the call to a shared logic object. PublishServer works under a static lock. It builds the
 * authenticator, permissions store and adWrapper, closes the host owned by the recorded publisher,
 * and opens a new ServiceHost for this type with a custom authorization policy. It then records
 * the publisher and the logic object in static state. UnpublishServer tears the host down only
 * when handed that same publisher object. All operations except one read the static logic
 * property, so PublishServer must finish before calls arrive; the exception is the
 * entitlement-name check, which uses a validator taken at construction.
 */
namespace Management.RvmServer
{
    using Ralsalia.Common;
    using Ralsalia.Common.Events;
    using Ralsalia.Common.Filter;
    using Ralsalia.Common.Logger;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.Common;
    using Ralsalia.Server.Common.Management.Server.Server;
    using Ralsalia.Server.Common.Management.Server.Server.Modules;
    using Ralsalia.Server.Common.Management.Server.Server.Security;
    using Ralsalia.Server.Common.Management.Server.Server.Security.Authentication;
    using System;
    using System.Collections.Generic;
    using System.IdentityModel.Policy;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Description;
    using System.Security.Permissions;

    /// <summary>
    /// Instances are created by the ServiceHost opened in OpenHost. The static members hold the
    /// single hosting state that every instance shares.
    /// </summary>
    public class RvmApi : IRvmApi
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(RvmApi));
        /// <summary>
        /// Serializes PublishServer and UnpublishServer. PublishServer calls UnpublishServer while
        /// holding it, which works because a C# lock (Monitor) is re-entrant on the same thread.
        /// </summary>
        private static readonly object padlock = new object();

        /// <summary>
        /// Taken from RvmEnvironment when the instance is built. Only
        /// ValidateRvmEntitlementNameAlreadyExists uses it.
        /// </summary>
        private readonly ISimpleValidations validate;

        /// <summary>
        /// Identifies whoever last published. UnpublishServer compares it by reference, so a caller
        /// must pass the very object it published with to close the host.
        /// </summary>
        private static object currentPublisher;

        /// <summary>
        /// The one host for this service type. Each PublishServer replaces it, and a matching
        /// UnpublishServer sets it to null.
        /// </summary>
        private static ServiceHost wcfHost;
        /// <summary>
        /// These three are created afresh on every PublishServer before OpenHost runs, and OpenHost
        /// hands them to the PrincipalsCache behind the authorization policy.
        /// </summary>
        private static IAuthenticator authenticator;
        private static IPermissionsStore permissionsStore;
        private static IAdWrapper adWrapper;

        /// <summary>
        /// Reads OperationContext.Current without a null check, so instances are expected to be
        /// created by WCF while it dispatches a call. Constructing one outside that context throws
        /// a NullReferenceException.
        /// </summary>
        public RvmApi()
        {
            var ctx = OperationContext.Current;
            var prop = ctx.IncomingMessageProperties;
            // When the lookup yields no RemoteEndpointMessageProperty, the as-cast gives null and
            // the client address is logged as "(N/A)".
            var endpointProperty = prop[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
            var ip = endpointProperty == null ? "(N/A)" : endpointProperty.Address;

            logger.DebugFormat("Initialized RvmApi for {0}.", ip);

            // These handlers capture the client address, so channel closing, channel faults and
            // instance-context closing are each logged against the caller they belong to.
            ctx.Channel.Closing += (sender, e) =>
                {
                    logger.DebugFormat("closing channel for: {0}", ip);
                };

            ctx.Channel.Faulted += (sender, e) =>
                {
                    logger.DebugFormat("faulted channel for: {0}", ip);
                };

            ctx.InstanceContext.Closing += (sender, e) =>
                {
                    logger.DebugFormat("closing context for: {0}", ip);
                };
            
            this.validate = RvmEnvironment.SimpleValidations;
        }

        /// <summary>
        /// Set by PublishServer after the host opens and read by the forwarding operations. Because
        /// it is static, every instance uses whichever logic object is current when the call runs.
        /// </summary>
        private static IRvmApiLogic PublishedRvmApiLogic { get; set; }

        /// <summary>
        /// The order matters. The dependencies are built first because OpenHost reads them, and the
        /// old host is closed before the new one opens. The publisher and logic are recorded only
        /// after OpenHost returns, so if opening throws, both keep their earlier values while the
        /// three dependency fields already hold the new objects.
        /// </summary>
        public static void PublishServer(object publisher)
        {
            lock (padlock)
            {
                authenticator = ManagementEnvironment.CreateAuthenticator();
                permissionsStore = ManagementEnvironment.CreatePermissionsStore();
                adWrapper = ManagementEnvironment.CreateAdWrapper();
                // Passing currentPublisher makes the identity check succeed whenever a publisher
                // is recorded, so a republish by a different caller still replaces the running
                // host. On the very first call currentPublisher is null and nothing is closed.
                UnpublishServer(currentPublisher);
                OpenHost();
                currentPublisher = publisher;
                PublishedRvmApiLogic = RvmEnvironment.RvmApiLogic;
            }
        }

        /// <summary>
        /// Does nothing for null or for any object other than the recorded publisher. Only the host
        /// is torn down here; currentPublisher and PublishedRvmApiLogic keep their values.
        /// </summary>
        public static void UnpublishServer(object publisher)
        {
            lock (padlock)
            {
                if (publisher != null && publisher == currentPublisher)
                {
                    // Close allows at most 0.1 seconds for work in progress. If Close throws, the
                    // policy disposal and the null assignment below do not run.
                    wcfHost.Close(TimeSpan.FromSeconds(0.1));
                    // Index 0 is the CustomAuthorizationPolicy that OpenHost placed there as the
                    // list's only entry. It is disposed only if that type implements IDisposable.
                    var disposableAction = wcfHost.Authorization.ExternalAuthorizationPolicies[0] as IDisposable;
                    if (disposableAction != null)
                    {
                        disposableAction.Dispose();
                    }

                    wcfHost = null;
                }
            }
        }

        /// <summary>
        /// Called only from PublishServer while it holds the lock. No base addresses or endpoints
        /// are added in code, so addresses, bindings and contracts come from the service
        /// configuration, which is why a failure is logged as a config error.
        /// </summary>
        private static void OpenHost()
        {
            wcfHost = new ServiceHost(typeof(RvmApi));

            // Logs the host's own lifecycle, separately from the per-channel logging in the
            // constructor. A host fault is logged at error level, a close at debug level.
            wcfHost.Closed += (sender, e) =>
            {
                logger.DebugFormat("closing  host:", sender, e);
            };

            wcfHost.Faulted += (sender, e) =>
            {
                logger.ErrorFormat("host faulted:", sender, e);
            };

            // A single policy wraps a PrincipalsCache built from the three dependencies set by
            // PublishServer. It supplies the principal whose roles the PrincipalPermission
            // attributes below check.
            IList<IAuthorizationPolicy> customAuthz = new List<IAuthorizationPolicy>
            {
                new CustomAuthorizationPolicy(new PrincipalsCache(authenticator, permissionsStore, adWrapper))
            };

            // The cast back to List is valid because customAuthz was created as one. AsReadOnly
            // produces the ReadOnlyCollection type that this property requires.
            wcfHost.Authorization.ExternalAuthorizationPolicies = ((List<IAuthorizationPolicy>)customAuthz).AsReadOnly();
            // Custom mode makes WCF take the thread principal from the authorization policy rather
            // than from Windows or a role provider. Both settings are made before Open, which is
            // when the behaviors are applied.
            wcfHost.Authorization.PrincipalPermissionMode = PrincipalPermissionMode.Custom;

            try
            {
                // Open reads the configuration and starts listening, so configuration and binding
                // errors surface here.
                wcfHost.Open();

                var serverDescription = wcfHost.Description;
                // Logs each configured endpoint's address, binding name and contract name, which
                // makes the effective configuration visible at startup.
                foreach (var ep in serverDescription.Endpoints)
                {
                    logger.InfoFormat("Endpoint - address:  {0}", ep.Address);
                    logger.InfoFormat("           binding:  {0}", ep.Binding.Name);
                    logger.InfoFormat("           contract: {0}", ep.Contract.Name);
                }
            }
            catch (Exception e)
            {
                // Any failure to open is logged as fatal and reported as a critical event with the
                // publishing-service and failed-channel codes. It is then echoed to the console
                // and rethrown with its stack intact, so PublishServer propagates it without
                // recording the new publisher; wcfHost keeps the host that did not open.
                logger.Fatal("Error loading Server Config", e);

                var eventLogger = ManagementEnvironment.CreateServerEnvironment().EventLogger;
                eventLogger.ReportAndLogEvent(EventSeverity.Critical, ServerEventMajorCode.ManagementPublishingService, ServerEventMinorCode.FailedOpenManagementChannel, e);

                Console.WriteLine(e);
                throw;
            }
        }

        /// <summary>
        /// Each operation demands a role through PrincipalPermission before its body runs. A caller
        /// whose principal does not report that role gets a SecurityException and the logic is
        /// never reached. Which roles a principal reports is decided by the
        /// CustomAuthorizationPolicy set up in OpenHost.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "BasePermission")]
        public QueryPage<RvmInstanceInfo> NextInstances(PageProperties pageProperties)
        {
            // ToRvmInstanceInfoQueryPage maps the logic's result into the QueryPage of
            // RvmInstanceInfo that the contract returns.
            var rvmInstancesQueryPage = PublishedRvmApiLogic.NextInstances(pageProperties);
            return rvmInstancesQueryPage.ToRvmInstanceInfoQueryPage();
        }

        /// <summary>
        /// Pages restrictions together with their entitlement counts. NextRvmRestrictions below
        /// pages plain RvmRestriction; both return the logic's result without mapping.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "BasePermission")]
        public QueryPage<RvmRestrictionWithEntitlementCount> NextRestrictions(PageProperties pageProperties)
        {
            return PublishedRvmApiLogic.NextRestrictions(pageProperties);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "BasePermission")]
        public QueryPage<RvmRestriction> NextRvmRestrictions(PageProperties pageProperties)
        {
            return PublishedRvmApiLogic.NextRvmRestrictions(pageProperties);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "BasePermission")]
        public QueryPage<RvmEntitlementInfo> NextEntitlements(PageProperties pageProperties)
        {
            // The page from the logic is converted with ToRvmEntitlementInfoQueryPage; the
            // PageProperties are forwarded unchanged.
            return PublishedRvmApiLogic.NextEntitlements(pageProperties).ToRvmEntitlementInfoQueryPage();
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "BasePermission")]
        public QueryPage<RvmSourceVm> NextSourceVms(PageProperties pageProperties)
        {
            return PublishedRvmApiLogic.NextSourceVms(pageProperties);
        }

        /// <summary>
        /// Active Directory users and groups are paged by the logic too, and its page is returned
        /// as is.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "BasePermission")]
        public QueryPage<ActiveDirectoryEntity> NextActiveDirectoryUsersAndGroups(PageProperties pageProperties)
        {
            return PublishedRvmApiLogic.NextActiveDirectoryUsersAndGroups(pageProperties);
        }

        /// <summary>
        /// Passes the new settings, the status and the acting user together in one call, then maps
        /// the updated instance to RvmInstanceInfo.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "BasePermission")]
        public RvmInstanceInfo UpdateInstance(Guid instanceId, RvmRestrictionSettings settings, RvmInstanceStatus status, ActiveDirectoryEntity user)
        {
            return PublishedRvmApiLogic.UpdateInstance(instanceId, settings, status, user).ToRvmInstanceInfo();
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "BasePermission")]
        public IList<RvmInstanceInfo> UpdateMultipleInstances(RvmRestrictionSettingsMultipleInstances settings)
        {
            return PublishedRvmApiLogic.UpdateMultipleInstances(settings).ToRvmInstanceInfoList();
        }

        /// <summary>
        /// Needs only the Everyone role, like every operation in this class marked that way. The
        /// blob string is forwarded exactly as received.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "Everyone")]
        public RvmInstanceInfo UpdateInstanceDomainJoinBlob(Guid instanceId, string blob)
        {
            return PublishedRvmApiLogic.UpdateInstanceDomainJoinBlob(instanceId, blob).ToRvmInstanceInfo();
        }

        /// <summary>
        /// An Everyone-level lookup keyed by user SID and source VM id, whose result is mapped to
        /// RvmEntitlementInfo.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "Everyone")]
        public RvmEntitlementInfo GetEntitlementForUser(string userSid, Guid sourceVmId)
        {
            return PublishedRvmApiLogic.GetEntitlementForUser(userSid, sourceVmId).ToRvmEntitlementInfo();
        }
        
        /// <summary>
        /// All fifteen arguments are forwarded in the same order. The MAC address range arrives as
        /// two longs, start and end, and is not checked here.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "BasePermission")]
        public RvmEntitlementInfo CreateEntitlement(IList<ActiveDirectoryEntity> adEntities,
                                                    Guid sourceVmId,
                                                    Guid restrictionId,
                                                    PolicyIdentifier policyIdentifier,
                                                    ImageIdentifier baseLayer,
                                                    IList<ImageIdentifier> appLayers,
                                                    DomainInfo domainInfo,
                                                    string name,
                                                    string url,
                                                    string policyNames,
                                                    string certTemplate,
                                                    bool rootCaCerts,
                                                    bool reuse,
                                                    long macAddressRangeStart,
                                                    long macAddressRangeEnd)
        {
            var createdEntilement = PublishedRvmApiLogic.CreateEntitlement(
                        adEntities, sourceVmId, restrictionId, policyIdentifier, baseLayer, appLayers, domainInfo,
                        name, url,
                        policyNames, certTemplate, rootCaCerts, reuse, macAddressRangeStart, macAddressRangeEnd);
            return createdEntilement.ToRvmEntitlementInfo();
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "BasePermission")]
        public RvmSourceVm CreateSourceVm(RvmSourceVm sourceVm)
        {
            return PublishedRvmApiLogic.CreateSourceVm(sourceVm);
        }

        /// <summary>
        /// Returns the user's entitlements, obtained from GetUserEntitlemnets and mapped with
        /// ToRvmEntitlementInfoList.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "Everyone")]
        public IList<RvmEntitlementInfo> GetSourceVmsForUser(string userSid)
        {
            return PublishedRvmApiLogic.GetUserEntitlemnets(userSid).ToRvmEntitlementInfoList();
        }

        /// <summary>
        /// Needs only Everyone, and returns the logic's RvmRestrictionSettings without mapping.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "Everyone")]
        public RvmRestrictionSettings RegisterInstance(string userSid, Guid entitlementId, Guid instanceVmId)
        {
            return PublishedRvmApiLogic.RegisterInstance(userSid, entitlementId, instanceVmId);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "Everyone")]
        public RvmInstanceInfo GetInstance(Guid instanceId)
        {
            return PublishedRvmApiLogic.GetInstance(instanceId).ToRvmInstanceInfo();
        }

        /// <summary>
        /// Records the acting user string along with the instance Guid.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "BasePermission")]
        public RvmInstanceInfo LockoutInstance(Guid instanceId, string user)
        {
            return PublishedRvmApiLogic.LockoutInstance(instanceId, user).ToRvmInstanceInfo();
        }

        /// <summary>
        /// Single-instance operations identify the instance by Guid. The batch forms
        /// (LockoutInstances, WipeInstances, ReactivateInstances, DeleteInstances,
        /// ArchiveInstances) take lists of long ids instead.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "BasePermission")]
        public IList<RvmInstanceInfo> LockoutInstances(IList<long> instancesIds, string user)
        {
            return PublishedRvmApiLogic.LockoutInstances(instancesIds, user).ToRvmInstanceInfoList();
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "BasePermission")]
        public IList<RvmInstanceInfo> WipeInstances(IList<long> instancesIds, string user)
        {
            return PublishedRvmApiLogic.WipeInstances(instancesIds, user).ToRvmInstanceInfoList();
        }

        /// <summary>
        /// Unlike lockout and wipe, reactivation passes no user argument.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "BasePermission")]
        public IList<RvmInstanceInfo> ReactivateInstances(IList<long> instancesIds)
        {
            return PublishedRvmApiLogic.ReactivateInstances(instancesIds).ToRvmInstanceInfoList();
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "BasePermission")]
        public RvmInstanceInfo ReactivateInstance(Guid instanceId)
        {
            return PublishedRvmApiLogic.ReactivateInstance(instanceId).ToRvmInstanceInfo();
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "BasePermission")]
        public void DeleteInstance(Guid id)
        {
            // Returns nothing, so any failure reaches the client only as an exception raised by
            // the logic.
            PublishedRvmApiLogic.DeleteInstance(id);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "BasePermission")]
        public void DeleteInstances(IList<long> instancesIds)
        {
            PublishedRvmApiLogic.DeleteInstances(instancesIds);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "BasePermission")]
        public RvmInstanceInfo ArchiveInstance(Guid id)
        {
            return PublishedRvmApiLogic.ArchiveInstance(id).ToRvmInstanceInfo();
        }
        [PrincipalPermission(SecurityAction.Demand, Role = "BasePermission")]
        public IList<RvmInstanceInfo> ArchiveInstances(IList<long> instancesIds)
        {
            return PublishedRvmApiLogic.ArchiveInstances(instancesIds).ToRvmInstanceInfoList();
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "BasePermission")]
        public RvmEntitlementInfo GetEntitlement(Guid entitlementId)
        {
            return PublishedRvmApiLogic.GetEntitlement(entitlementId).ToRvmEntitlementInfo();
        }

        /// <summary>
        /// The id is forwarded exactly as received, and this call needs only Everyone.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "Everyone")]
        public RvmSourceVm GetSourceVm(Guid entitlementId)
        {
            return PublishedRvmApiLogic.GetSourceVm(entitlementId);
        }

        /// <summary>
        /// Unlike CreateEntitlement, the source VM and restriction ids are nullable and the layers
        /// come as separate added and removed lists. All seventeen arguments are forwarded in
        /// order, and the result is mapped to RvmEntitlementInfo.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "BasePermission")]
        public RvmEntitlementInfo UpdateEntitlement(Guid entitlementId,
                                                    IList<ActiveDirectoryEntity> adEntities,
                                                    Guid? sourceVmId,
                                                    Guid? restrictionId,
                                                    PolicyIdentifier policyIdentifier,
                                                    ImageIdentifier baseLayer,
                                                    IList<ImageIdentifier> addedLayers,
                                                    IList<ImageIdentifier> removedLayers,
                                                    DomainInfo domainInfo,
                                                    string name,
                                                    string url,
                                                    string policyNames,
                                                    string certTemplate,
                                                    bool rootCaCerts,
                                                    bool reuse,
                                                    long macAddressRangeStart,
                                                    long macAddressRangeEnd)
        {
            return PublishedRvmApiLogic.UpdateEntitlement(
                entitlementId, 
                adEntities, 
                sourceVmId, 
                restrictionId, 
                policyIdentifier, 
                baseLayer, 
                addedLayers, 
                removedLayers, 
                domainInfo,
                name, 
                url, 
                policyNames, 
                certTemplate, 
                rootCaCerts, 
                reuse, 
                macAddressRangeStart, 
                macAddressRangeEnd).ToRvmEntitlementInfo();
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "BasePermission")]
        public RvmRestriction CreateRestriction(RvmRestriction rvmRestriction)
        {
            // The contract name CreateRestriction maps to AddRvmRestriction in the logic.
            return PublishedRvmApiLogic.AddRvmRestriction(rvmRestriction);
        }

        /// <summary>
        /// Both USB restriction queries accept a null id through long? and always pass false as the
        /// logic's second argument.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "BasePermission")]
        public IList<RvmUsbRestriction> GetPolicyUsbRestrictions(long? restrictionId)
        {
            return PublishedRvmApiLogic.GetPolicyUsbRestrictions(restrictionId, false);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "BasePermission")]
        public IList<RvmUsbRestriction> GetInstanceUsbRestrictions(long? instanceId)
        {
            return PublishedRvmApiLogic.GetInstanceUsbRestrictions(instanceId, false);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "BasePermission")]
        public IList<RvmInstanceInfo> ChangePolicy(Guid policyGuid, IList<Guid> guids)
        {
            // Forwards a policy Guid and a list of Guids, then maps the returned instances with
            // ToRvmInstanceInfoList.
            return PublishedRvmApiLogic.ChangePolicy(policyGuid, guids).ToRvmInstanceInfoList();
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "BasePermission")]
        public RvmRestriction GetRestriction(Guid id)
        {
            return PublishedRvmApiLogic.GetRestriction(id);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "BasePermission")]
        public void DeleteSourceVm(Guid sourceVmId)
        {
            PublishedRvmApiLogic.DeleteSourceVm(sourceVmId);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "BasePermission")]
        public RvmSourceVm UpdateSourceVm(RvmSourceVm sourceVm)
        {
            return PublishedRvmApiLogic.UpdateSourceVm(sourceVm);
        }
        [PrincipalPermission(SecurityAction.Demand, Role = "BasePermission")]
        public void DeleteEntitlements(IList<Guid> entitlementIds)
        {
            PublishedRvmApiLogic.DeleteEntitlements(entitlementIds);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "BasePermission")]
        public void DeleteRestrictions(IList<Guid> restrictionIds)
        {
            PublishedRvmApiLogic.DeleteRestrictions(restrictionIds);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "BasePermission")]
        public RvmRestriction UpdateRestriction(RvmRestriction restriction)
        {
            return PublishedRvmApiLogic.UpdateRestriction(restriction);
        }

        /// <summary>
        /// Takes the same seventeen arguments as UpdateEntitlement and forwards them in the same
        /// order to DuplicateEntitlement.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "BasePermission")]
        public RvmEntitlementInfo DuplicateEntitlement(Guid entitlementId, IList<ActiveDirectoryEntity> adEntities, Guid? sourceVmId, Guid? restrictionId, PolicyIdentifier policyIdentifier, ImageIdentifier baseLayer, IList<ImageIdentifier> addedLayers, IList<ImageIdentifier> removedLayers, DomainInfo domainInfo, string name, string url, string policyNames, string certTemplate, bool rootCaCerts, bool reuse, long macAddressRangeStart, long macAddressRangeEnd)
        {
            return PublishedRvmApiLogic.DuplicateEntitlement(entitlementId, adEntities, sourceVmId, restrictionId, policyIdentifier, baseLayer, addedLayers, removedLayers, domainInfo, name, url, policyNames, certTemplate, rootCaCerts, reuse, macAddressRangeStart, macAddressRangeEnd).ToRvmEntitlementInfo();
        }

        /// <summary>
        /// Needs only Everyone, and returns the logic's MembershipInfo without mapping.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "Everyone")]
        public MembershipInfo InstanceReady(Guid instanceId)
        {
            return PublishedRvmApiLogic.InstanceReady(instanceId);
        }

        /// <summary>
        /// The one operation that bypasses PublishedRvmApiLogic: it calls the validator captured in
        /// the constructor and returns nothing itself.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "BasePermission")]
        public void ValidateRvmEntitlementNameAlreadyExists(string name, string oldName, ServerEventMajorCode serverEventMajorCode)
        {
            this.validate.ValidateRvmEntitlementNameAlreadyExists(name, oldName, serverEventMajorCode);
        }

        /// <summary>
        /// The validation operations return the logic's AssignmentCompatibilityValidationResult
        /// unchanged, so the caller inspects the result instead of catching an exception here.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "BasePermission")]
        public AssignmentCompatibilityValidationResult ValidateLayersAssignmentToEntitlement(
            Guid sourceVmId,
            ImageIdentifier biIdentifier,
            IList<ImageIdentifier> layerIdentifiers)
        {
            return PublishedRvmApiLogic.ValidateLayersAssignmentToEntitlement(sourceVmId, biIdentifier, layerIdentifiers);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "BasePermission")]
        public AssignmentCompatibilityValidationResult ValidateDomainInfoForEntitlement(DomainInfo domainInfo)
        {
            return PublishedRvmApiLogic.ValidateDomainInfoForEntitlement(domainInfo);
        }

        /// <summary>
        /// The certificate file arrives as a raw byte array and is forwarded whole; the logic's
        /// list of Certificate is returned as is.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "BasePermission")]
        public IList<Certificate> ImportCertificate(byte[] certificateFile)
        {
            return PublishedRvmApiLogic.ImportCertificate(certificateFile);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "BasePermission")]
        public IList<Certificate> GetAllCertificates()
        {
            return PublishedRvmApiLogic.GetAllCertificates();
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "BasePermission")]
        public IList<Certificate> GetCertificates(IList<long> certificateIds)
        {
            return PublishedRvmApiLogic.GetCertificates(certificateIds);
        }

        /// <summary>
        /// Certificates are addressed by long ids here, as in GetCertificates.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "BasePermission")]
        public void DeleteCertificates(IList<long> certificateIds)
        {
            PublishedRvmApiLogic.DeleteCertificates(certificateIds);
        }

        /// <summary>
        /// The event major code is passed along with the path; the method itself returns nothing.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "BasePermission")]
        public void ValidateLdapPathExists(string ldapPath, ServerEventMajorCode serverEventMajorCode)
        {
            PublishedRvmApiLogic.ValidateLdapPathExists(ldapPath, serverEventMajorCode);
        }

        /// <summary>
        /// Needs only Everyone. The entity id may be null, and the info dictionary is forwarded as
        /// received.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "Everyone")]
        public void CeipRecord(string featureName, long? entityId, Dictionary<string, string> info)
        {
            PublishedRvmApiLogic.CeipRecord(featureName, entityId, info);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "BasePermission")]
        public IEnumerable<string> GetAllOus()
        {
            return PublishedRvmApiLogic.GetAllOus();
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "BasePermission")]
        public AssignmentCompatibilityValidationResult UpdateOu(string ou)
        {
            // Returns a validation result rather than void, so the caller learns the outcome of
            // setting the OU.
            return PublishedRvmApiLogic.UpdateOu(ou);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "BasePermission")]
        public string GetOu()
        {
            return PublishedRvmApiLogic.GetOu();
        }

        /// <summary>
        /// The three instance key calls need only the Everyone role and are keyed by the instance
        /// Guid. The key is passed and returned as a plain string with no processing in this class.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "Everyone")]
        public void DeleteInstanceKey(Guid guid)
        {
            PublishedRvmApiLogic.DeleteInstanceKey(guid);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "Everyone")]
        public void UpdateInstanceKey(Guid guid, string clearTextKey)
        {
            PublishedRvmApiLogic.UpdateInstanceKey(guid, clearTextKey);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "Everyone")]
        public string GetInstanceKey(Guid guid)
        {
            return PublishedRvmApiLogic.GetInstanceKey(guid);
        }
    }
}
