using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Common.Filter;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Win32Interop;

namespace Ralsalia.Management.Common
{
    /// <summary>
    /// This class implements a transparent retry mechanism for all API
    /// relevant calls. System.Exception e.g. in case of network hick-ups,
    /// will cause a cyclical retry for a maximum of 3 times before actually
    /// leting the exception bubble up.
    /// 
    /// Motivation: Example import image, where import proxy dies several times
    /// before a success. Using this class greatly improves user experience (or rather
    /// makes it less cumbersome).
    /// 
    /// Note: There might be exceptions related to server indicating the action can't
    /// be performed. These exceptions are passed thru and should be handled on the client.
    /// So the retry mechanism only works on server availability related exceptions.
    /// </summary>
    public class RvmApiRetryProxy : IRvmApiProxy, IDisposable
    {
        /// <summary>
        /// implements logging
        /// </summary>
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(RvmApiRetryProxy));

        /// <summary>
        /// how many tries we attempt to reconnect before bailing out
        /// </summary>
        private const int MaxRetries = 3;

        /// <summary>
        /// the impersonator we're about to use to run as different user
        /// </summary>
        private readonly IUserImpersonator impersonator;

        /// <summary>
        /// the address we want to connect to, remember this for
        /// internal reconnects
        /// </summary>
        private readonly string address;

        /// <summary>
        /// the number of retries
        /// </summary>
        private int countRetry;

        /// <summary>
        /// the proxy to decorate
        /// </summary>
        private RvmApiProxy decoratedApi;

        /// <summary>
        /// A new ctor that connects to the local machine
        /// </summary>
        public RvmApiRetryProxy(IUserImpersonator impersonator)
        {
            // The impersonation begun here is undone only by Dispose, so callers must dispose this
            // object on the same thread to end it.
            this.impersonator = impersonator;
            // NOTE: delegating the connection to RvmApiProxy thru our call here
            address = null;
            // Impersonate before creating the proxy so the connection is opened under the
            // impersonated identity.
            impersonator.Impersonate();
            try
            {
                decoratedApi = new RvmApiProxy();
            }
            catch
            {
                impersonator.Undo();
                throw;
            }
        }

        /// <summary>
        /// A ctor that specifies an explicit connection address
        /// </summary>
        public RvmApiRetryProxy(IUserImpersonator impersonator, string address)
        {
            // The address is kept so that Reconnect can rebuild the proxy against the same
            // endpoint; null there means the default endpoint.
            this.impersonator = impersonator;
            this.address = address;
            // Impersonate before creating the proxy so the connection is opened under the
            // impersonated identity.
            impersonator.Impersonate();
            try
            {
                decoratedApi = new RvmApiProxy(address);
            }
            catch
            {
                impersonator.Undo();
                throw;
            }
        }


        /// <summary>
        /// Close and dispose the underlying proxy
        /// </summary>
        public void Dispose()
        {
            // The channel is closed while still impersonating, and only then is the identity
            // reverted.
            CloseChannel();
            impersonator.Undo();
        }

        /// <summary>
        /// wrapper method for calls we need to decorate. Note that the result
        ///  is irrelevant and we therefore don't have to pass it
        /// </summary>
        /// <param name="action"></param>
        private void RunRetries(Action action)
        {
            // Loops until the action succeeds or an exception is rethrown; each failed try
            // rebuilds the proxy before the next attempt.
            countRetry = 0;
            while (true)
            {
                try
                {
                    // The lambda reads the decoratedApi field at call time, so after Reconnect the
                    // retry runs against the new proxy.
                    action();
                    // The counter is shared across calls, so a success resets the budget for the
                    // next call.
                    ValidTry();

                    // exit loop
                    break;
                }
                catch (FaultException<ManagementServerFaultCode> e)
                {
                    // Server faults mean the request reached the server and was refused; retrying
                    // would not change the outcome.
                    logger.DebugFormat("FaultException ({0}) - passing thru", e.Message);
                    // pass exception
                    throw;
                }
                catch (SecurityAccessDeniedException e)
                {
                    logger.DebugFormat("SecurityAccessDeniedException ({0}) - rethrowing with relevant error code", e.Message);
                    // Access-denied is turned into the management fault type so callers only need
                    // to handle one fault type for authorization failures.
                    FaultException<ManagementServerFaultCode> fe = new FaultException<ManagementServerFaultCode>(
                        new ManagementServerFaultCode(ServerEventMajorCode.AUTHENTICATION_FAILED,
                                                      ServerEventMinorCode.UNAUTHORIZED_ACCESS));
                    throw fe;
                }
                catch (Exception ex)
                {
                    logger.DebugFormat("General exception ({0}), retrying...", ex.Message);
                    // Any other exception counts as a connectivity failure. With MaxRetries at 3,
                    // the action runs at most 4 times: the first try plus 3 retries.
                    if (Retry(ex))
                    {
                        continue;
                    }
                    else
                    {
                        logger.Debug("Exception, Retry failed", ex);
                        // The rethrow keeps the last exception from the action with its stack
                        // trace, not one from the reconnect.
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// A variation of the method above that supports return values
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="func"></param>
        /// <returns></returns>
        private T RunRetries<T>(Func<T> func)
        {
            // Same retry rules as the void overload; only the result is carried out of the loop.
            T ret;
            countRetry = 0;
            while (true)
            {
                try
                {
                    // The lambda reads the decoratedApi field at call time, so after Reconnect the
                    // retry runs against the new proxy.
                    ret = func();
                    ValidTry();

                    // exit loop
                    break;
                }
                catch (FaultException<ManagementServerFaultCode> f)
                {
                    // Server faults are rethrown unchanged; only connectivity failures are
                    // retried.
                    logger.Info("FaultException", f);
                    throw;
                }
                catch (SecurityAccessDeniedException e)
                {
                    logger.Info("Access is denied.", e);
                    FaultException<ManagementServerFaultCode> fe = new FaultException<ManagementServerFaultCode>(
                        new ManagementServerFaultCode(ServerEventMajorCode.AUTHENTICATION_FAILED,
                                                      ServerEventMinorCode.UNAUTHORIZED_ACCESS));
                    throw fe;
                }
                catch (Exception ex)
                {
                    logger.DebugFormat("General exception ({0}), retrying...", ex.Message);
                    // Counts toward the same shared budget as the void overload, so at most 4
                    // attempts are made in all.
                    if (Retry(ex))
                    {
                        continue;
                    }
                    else
                    {
                        logger.Debug("Exception, Retry failed", ex);
                        throw;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// A wrapper method that contains retry logic
        /// </summary>
        /// <exception cref="Exception"></exception>
        /// <param name="e"></param>
        private bool Retry(Exception e)
        {
            // The proxy is rebuilt before the budget is checked, so even the final failure leaves
            // a fresh proxy for the next call. An exception thrown by Reconnect escapes RunRetries
            // instead of the original one.
            CloseChannel();
            Reconnect();

            // Counts from 1 to 4; the fourth failure in a row returns false and ends the loop.
            countRetry += 1;
            if (countRetry > MaxRetries)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Re-establish a connection
        /// </summary>
        /// <exception cref="Exception"></exception>
        private void Reconnect()
        {
            // if we connected to a particular address, connect again to this address
            // otherwise just connect to whatever is around
            if (address != null)
            {
                // Same address as the constructor; impersonation is still active, so the new
                // connection runs as the same user.
                decoratedApi = new RvmApiProxy(address);
            }
            else
            {
                decoratedApi = new RvmApiProxy();
            }
        }

        /// <summary>
        /// Reset the retry counter on successful try
        /// </summary>
        private void ValidTry()
        {
            // Called only after the action has returned, so a call that throws never resets the
            // count.
            countRetry = 0;
        }

        /// <summary>
        /// Method to gracefully handle close/dispose calls
        /// We're purposefully catching all exceptions since we don't care enough
        /// to handle close/dispose related issues
        /// </summary>
        /// <exception cref="Exception"></exception>
        public void CloseChannel()
        {
            try
            {
                // Dispose on a faulted channel throws, which is expected after a connection
                // failure.
                decoratedApi.Dispose();
            }
            catch (Exception ex)
            {
                // Matches on the exact framework message text, so a localized or changed message
                // is logged as an error instead of being ignored.
                if (ex is CommunicationObjectFaultedException &&
                    ex.Message.Contains("The communication object, System.ServiceModel.Channels.ServiceChannel, cannot be used for communication because it is in the Faulted state."))
                {
                    // ignore that, this is expected to happen when the connection is closed or aborted
                }
                else
                {
                    logger.Error("Error closing channel", ex);
                }
            }
        }

        #region RvmApi

        /// <summary>
        /// Retrieve the next set of items based on the paging properties passed
        /// </summary>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public QueryPage<RvmInstanceInfo> NextInstances(PageProperties pageProperties)
        {
            // Every API member below delegates through RunRetries, so any of them may run up to 4
            // times on connectivity failures. Non-idempotent calls, such as creates, may then take
            // effect more than once if a failure came after the server acted.
            return RunRetries(() => decoratedApi.NextInstances(pageProperties));
        }

        /// <summary>
        /// Retrieve the next set of items based on the paging properties passed
        /// </summary>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public QueryPage<RvmRestrictionWithEntitlementCount> NextRestrictions(PageProperties pageProperties)
        {
            return RunRetries(() => decoratedApi.NextRestrictions(pageProperties));
        }

        /// <summary>
        /// Retrieve the next set of items based on the paging properties passed
        /// </summary>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public QueryPage<RvmRestriction> NextRvmRestrictions(PageProperties pageProperties)
        {
            return RunRetries(() => decoratedApi.NextRvmRestrictions(pageProperties));
        }

        /// <summary>
        /// Retrieve the next set of items based on the paging properties passed
        /// </summary>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public QueryPage<RvmEntitlementInfo> NextEntitlements(PageProperties pageProperties)
        {
            return RunRetries(() => decoratedApi.NextEntitlements(pageProperties));
        }

        /// <summary>
        /// Retrieve the next set of items based on the paging properties passed
        /// </summary>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public QueryPage<RvmSourceVm> NextSourceVms(PageProperties pageProperties)
        {
            return RunRetries(() => decoratedApi.NextSourceVms(pageProperties));
        }

        /// <summary>
        /// Shortcut method to retrieve the list of directory entities that can be
        /// entitled, that is users and groups.
        /// </summary>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public QueryPage<ActiveDirectoryEntity> NextActiveDirectoryUsersAndGroups(PageProperties pageProperties)
        {
            return RunRetries(() => decoratedApi.NextActiveDirectoryUsersAndGroups(pageProperties));
        }
        /// <summary>
        /// This method updates the specified instance, i.e. applies given settings and status
        /// </summary>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public RvmInstanceInfo UpdateInstance(Guid instanceId, RvmRestrictionSettings settings, RvmInstanceStatus status, ActiveDirectoryEntity user)
        {
            return RunRetries(() => decoratedApi.UpdateInstance(instanceId, settings, status, user));
        }

        /// <summary>
        /// This method updates multiple instances, i.e. applies given settings and status
        /// </summary>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public IList<RvmInstanceInfo> UpdateMultipleInstances(RvmRestrictionSettingsMultipleInstances settings)
        {
            return RunRetries(() => decoratedApi.UpdateMultipleInstances(settings));
        }

        /// <summary>
        /// This method updates the domain join blob for the given instance
        /// </summary>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public RvmInstanceInfo UpdateInstanceDomainJoinBlob(Guid instanceId, string blob)
        {
            return RunRetries(() => decoratedApi.UpdateInstanceDomainJoinBlob(instanceId, blob));
        }

        /// <summary>
        /// Reads an entitlement instance for the given user and source VM id
        /// </summary>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public RvmEntitlementInfo GetEntitlementForUser(string userSid, Guid sourceVmId)
        {
            return RunRetries(() => decoratedApi.GetEntitlementForUser(userSid, sourceVmId));
        }

        /// <summary>
        /// Create an entitlement with the specified attributes and apply them to the
        /// given set of entities
        /// </summary>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public RvmEntitlementInfo CreateEntitlement(IList<ActiveDirectoryEntity> adEntities, Guid sourceVmId, Guid restrictionId, PolicyIdentifier policyIdentifier, ImageIdentifier baseLayer, IList<ImageIdentifier> appLayers, DomainInfo domainInfo, string name, string url, string policyNames, string certTemplate, bool rootCaCerts, bool reuse, long macAddressRangeStart, long macAddressRangeEnd)
        {
            // A create that reached the server before the connection failed is sent again on
            // retry.
            return RunRetries(() => decoratedApi.CreateEntitlement(adEntities, sourceVmId, restrictionId, policyIdentifier, baseLayer, appLayers, domainInfo, name, url, policyNames, certTemplate, rootCaCerts, reuse, macAddressRangeStart, macAddressRangeEnd));
        }
        /// <summary>
        /// Create a restriction based on the given restriction base
        /// </summary>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public RvmRestriction CreateRestriction(RvmRestriction rvmRestriction)
        {
            return RunRetries(() => decoratedApi.CreateRestriction(rvmRestriction));
        }

        /// <summary>
        /// Gets the list of usb restrictions for the policy
        /// </summary>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public IList<RvmUsbRestriction> GetPolicyUsbRestrictions(long? restrictionId)
        {
            return RunRetries(() => decoratedApi.GetPolicyUsbRestrictions(restrictionId));
        }

        /// <summary>
        /// Gets the list of usb restrictions for the instance
        /// </summary>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public IList<RvmUsbRestriction> GetInstanceUsbRestrictions(long? instanceId)
        {
            return RunRetries(() => decoratedApi.GetInstanceUsbRestrictions(instanceId));
        }

        /// <summary>
        /// Updates multiple instances, replacing the policy the instances are entitled to
        /// with a given policy.
        /// </summary>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public IList<RvmInstanceInfo> ChangePolicy(Guid policyGuid, IList<Guid> guids)
        {
            return RunRetries(() => decoratedApi.ChangePolicy(policyGuid, guids));
        }

        /// <summary>
        /// Get a restriction based on its unique identifier
        /// </summary>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public RvmRestriction GetRestriction(Guid id)
        {
            return RunRetries(() => decoratedApi.GetRestriction(id));
        }

        /// <summary>
        /// Create a source vm based on the given source vm base
        /// </summary>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public RvmSourceVm CreateSourceVm(RvmSourceVm sourceVm)
        {
            return RunRetries(() => decoratedApi.CreateSourceVm(sourceVm));
        }

        /// <summary>
        /// Register a vm instance for the specified user and entitlement,
        /// effectively this creates a new instance
        /// </summary>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public RvmRestrictionSettings RegisterInstance(string userSid, Guid entitlementId, Guid instanceVmId)
        {
            return RunRetries(() => decoratedApi.RegisterInstance(userSid, entitlementId, instanceVmId));
        }

        /// <summary>
        /// Retrieve the source vms for the user
        /// </summary>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public IList<RvmEntitlementInfo> GetSourceVmsForUser(string userSid)
        {
            return RunRetries(() => decoratedApi.GetSourceVmsForUser(userSid));
        }

        /// <summary>
        /// Retrieve the vm instance for the specified user and unique instance guid
        /// </summary>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public RvmInstanceInfo GetInstance(Guid instanceId)
        {
            return RunRetries(() => decoratedApi.GetInstance(instanceId));
        }

        /// <summary>
        /// Lockout the instance sets the status of the instance as instance_status_lockedout.
        /// </summary>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public RvmInstanceInfo LockoutInstance(Guid instanceId, string user)
        {
            return RunRetries(() => decoratedApi.LockoutInstance(instanceId, user));
        }

        /// <summary>
        /// Lockout the instances sets the status of the instance as instance_status_lockedout.
        /// </summary>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public IList<RvmInstanceInfo> LockoutInstances(IList<long> instancesIds, string user)
        {
            return RunRetries(() => decoratedApi.LockoutInstances(instancesIds, user));
        }

        /// <summary>
        /// marks all the specified local instances as a wiped.
        /// </summary>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public IList<RvmInstanceInfo> WipeInstances(IList<long> instancesIds, string user)
        {
            return RunRetries(() => decoratedApi.WipeInstances(instancesIds, user));
        }

        /// <summary>
        /// Reactivate the instances if they are in EnforceStatus_Wiped or EnforceStatus_LockedOut statuses
        ///  Taking into account restrictions given in the Policy entitlementId
        /// </summary>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public IList<RvmInstanceInfo> ReactivateInstances(IList<long> instancesIds)
        {
            return RunRetries(() => decoratedApi.ReactivateInstances(instancesIds));
        }

        /// <summary>
        /// Reactivate the instance if it is in EnforceStatus_Wiped or EnforceStatus_LockedOut status
        ///  Taking into account restrictions given in the Policy entitlementId
        /// </summary>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public RvmInstanceInfo ReactivateInstance(Guid instanceId)
        {
            return RunRetries(() => decoratedApi.ReactivateInstance(instanceId));
        }

        /// <summary>
        /// Deletes the instance with specified guid
        /// </summary>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public void DeleteInstance(Guid id)
        {
            // A delete retried after a lost reply may fault if the first attempt already removed
            // the item.
            RunRetries(() => decoratedApi.DeleteInstance(id));
        }

        /// <summary>
        /// Deletes the instances specified in conditions
        /// </summary>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public void DeleteInstances(IList<long> instancesIds)
        {
            RunRetries(() => decoratedApi.DeleteInstances(instancesIds));
        }

        /// <summary>
        /// Archives the instance with the specified guid
        /// </summary>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public RvmInstanceInfo ArchiveInstance(Guid id)
        {
            return RunRetries(() => decoratedApi.ArchiveInstance(id));
        }

        /// <summary>
        /// Archives the instances specified in conditions
        /// </summary>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public IList<RvmInstanceInfo> ArchiveInstances(IList<long> instancesIds)
        {
            return RunRetries(() => decoratedApi.ArchiveInstances(instancesIds));
        }

        /// <summary>
        /// Retrieve an entitlement via its unique guid
        /// </summary>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public RvmEntitlementInfo GetEntitlement(Guid entitlementId)
        {
            return RunRetries(() => decoratedApi.GetEntitlement(entitlementId));
        }

        /// <summary>
        /// Retrieve a source vm via its unique guid
        /// </summary>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public RvmSourceVm GetSourceVm(Guid entitlementId)
        {
            return RunRetries(() => decoratedApi.GetSourceVm(entitlementId));
        }

        /// <summary>
        /// Update an entitlement with the specified attributes and apply to the given set of entities
        /// </summary>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public RvmEntitlementInfo UpdateEntitlement(Guid entitlementId, IList<ActiveDirectoryEntity> adEntities, Guid? sourceVmId, Guid? restrictionId, PolicyIdentifier policyIdentifier, ImageIdentifier baseLayer, IList<ImageIdentifier> addedLayers, IList<ImageIdentifier> removedLayers, DomainInfo domainInfo, string name, string url, string policyNames, string certTemplate, bool rootCaCerts, bool reuse, long macAddressRangeStart, long macAddressRangeEnd)
        {
            return RunRetries(() => decoratedApi.UpdateEntitlement(entitlementId, adEntities, sourceVmId, restrictionId, policyIdentifier, baseLayer, addedLayers, removedLayers, domainInfo, name, url, policyNames, certTemplate, rootCaCerts, reuse, macAddressRangeStart, macAddressRangeEnd));
        }

        /// <summary>
        /// Deletes the source vm with specified guid
        /// </summary>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public void DeleteSourceVm(Guid sourceVmId)
        {
            RunRetries(() => decoratedApi.DeleteSourceVm(sourceVmId));
        }

        /// <summary>
        /// Update details of existing source VM
        /// </summary>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public RvmSourceVm UpdateSourceVm(RvmSourceVm sourceVm)
        {
            return RunRetries(() => decoratedApi.UpdateSourceVm(sourceVm));
        }

        /// <summary>
        /// Deletes the entitlements.
        /// </summary>
        /// <param name="entitlementIds"></param>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public void DeleteEntitlements(IList<Guid> entitlementIds)
        {
            RunRetries(() => decoratedApi.DeleteEntitlements(entitlementIds));
        }

        /// <summary>
        /// Deletes the restrictions.
        /// </summary>
        /// <param name="restrictionIds"></param>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public void DeleteRestrictions(IList<Guid> restrictionIds)
        {
            RunRetries(() => decoratedApi.DeleteRestrictions(restrictionIds));
        }

        /// <summary>
        /// Update an existing restriction
        /// </summary>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public RvmRestriction UpdateRestriction(RvmRestriction restriction)
        {
            return RunRetries(() => decoratedApi.UpdateRestriction(restriction));
        }

        /// <summary>
        /// Duplicate an existing entitlement
        /// </summary>
        /// <param name="entitlementId"></param>
        /// <param name="adEntities"></param>
        /// <param name="sourceVmId"></param>
        /// <param name="restrictionId"></param>
        /// <param name="policyIdentifier"></param>
        /// <param name="baseLayer"></param>
        /// <param name="addedLayers"></param>
        /// <param name="removedLayers"></param>
        /// <param name="domainInfo"></param>
        /// <param name="name"></param>
        /// <param name="url"></param>
        /// <param name="policyNames"></param>
        /// <param name="certTemplate"></param>
        /// <param name="rootCaCerts"></param>
        /// <param name="reuse"></param>
        /// <param name="macAddressRangeStart"></param>
        /// <param name="macAddressRangeEnd"></param>
        /// <returns></returns>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public RvmEntitlementInfo DuplicateEntitlement(Guid entitlementId, IList<ActiveDirectoryEntity> adEntities, Guid? sourceVmId, Guid? restrictionId, PolicyIdentifier policyIdentifier, ImageIdentifier baseLayer, IList<ImageIdentifier> addedLayers, IList<ImageIdentifier> removedLayers, DomainInfo domainInfo, string name, string url, string policyNames, string certTemplate, bool rootCaCerts, bool reuse, long macAddressRangeStart, long macAddressRangeEnd)
        {
            return RunRetries(() => decoratedApi.DuplicateEntitlement(entitlementId, adEntities, sourceVmId, restrictionId, policyIdentifier, baseLayer, addedLayers, removedLayers, domainInfo, name, url, policyNames, certTemplate, rootCaCerts, reuse, macAddressRangeStart, macAddressRangeEnd));
        }

        /// <summary>
        /// Message sent by an instance that it's ready to go in the AD domain
        /// </summary>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public MembershipInfo InstanceReady(Guid instanceId)
        {
            return RunRetries(() => decoratedApi.InstanceReady(instanceId));
        }

        /// <summary>
        /// Validate that both entitlement name and old name do not exist
        /// </summary>
        /// <param name="name"></param>
        /// <param name="oldName"></param>
        /// <param name="serverEventMajorCode"></param>
        /// <exception cref="FaultException<ManagementServerFaultCode>">Facilitate notification if result is not success
        /// </exception>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public void ValidateRvmEntitlementNameAlreadyExists(String name, String oldName, ServerEventMajorCode serverEventMajorCode)
        {
            RunRetries(() => decoratedApi.ValidateRvmEntitlementNameAlreadyExists(name, oldName, serverEventMajorCode));
        }

        /// <summary>
        /// Validate layers for assignment to entitlement.
        /// </summary>
        /// <param name="sourceVmId"></param>
        /// <param name="biIdentifier"></param>
        /// <param name="layerIdentifiers"></param>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public AssignmentCompatibilityValidationResult ValidateLayersAssignmentToEntitlement(Guid sourceVmId, ImageIdentifier biIdentifier, IList<ImageIdentifier> layerIdentifiers)
        {
            return RunRetries(() => decoratedApi.ValidateLayersAssignmentToEntitlement(sourceVmId, biIdentifier, layerIdentifiers));
        }

        /// <summary>
        /// Validate domain info for entitlement.
        /// </summary>
        /// <param name="domainInfo"></param>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public AssignmentCompatibilityValidationResult ValidateDomainInfoForEntitlement(DomainInfo domainInfo)
        {
            return RunRetries(() => decoratedApi.ValidateDomainInfoForEntitlement(domainInfo));
        }

        /// <summary>
        /// Imports the certificate to the managnement server.
        /// </summary>
        /// <param name="certificateFile"></param>
        /// <returns></returns>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public IList<Certificate> ImportCertificate(byte[] certificateFile)
        {
            return RunRetries(() => decoratedApi.ImportCertificate(certificateFile));
        }

        /// <summary>
        /// Returns a list of all certificates in the management server.
        /// </summary>
        /// <returns></returns>
        public IList<Certificate> GetAllCertificates()
        {
            return RunRetries(() => decoratedApi.GetAllCertificates());
        }

        /// <summary>
        /// Returns a list of all certificates by certificateIds
        /// </summary>
        /// <returns></returns>
        public IList<Certificate> GetCertificates(IList<long> certificateIds)
        {
            return RunRetries(() => decoratedApi.GetCertificates(certificateIds));
        }

        /// <summary>
        /// Delete a given certificate.
        /// </summary>
        /// <param name="certificateIds"></param>
        public void DeleteCertificates(IList<long> certificateIds)
        {
            RunRetries(() => decoratedApi.DeleteCertificates(certificateIds));
        }

        /// <summary>
        /// Validate that ldap path exists
        /// </summary>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public void ValidateLdapPathExists(string ldapPath, ServerEventMajorCode serverEventMajorCode)
        {
            RunRetries(() => decoratedApi.ValidateLdapPathExists(ldapPath, serverEventMajorCode));
        }

        /// <summary>
        /// Records CEIP's data
        /// </summary>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public void CeipRecord(string featureName, long? entityId, Dictionary<string, string> info)
        {
            RunRetries(() => decoratedApi.CeipRecord(featureName, entityId, info));
        }

        /// <summary>
        /// Returns a list of OUs, on success
        /// </summary>
        /// <returns></returns>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public IEnumerable<string> GetAllOus()
        {
            return RunRetries(() => decoratedApi.GetAllOus());
        }

        /// <summary>
        /// Updates the current ou bond to the management server.
        /// </summary>
        /// <param name="ou">can be empty, should never be null</param>
        /// <returns></returns>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public AssignmentCompatibilityValidationResult UpdateOu(string ou)
        {
            return RunRetries(() => decoratedApi.UpdateOu(ou));
        }

        /// <summary>
        /// Gets the ou bond to the management server.
        /// </summary>
        /// <returns>the bonded ou, if one exists, otherwise: an empty string (Never returns null)</returns>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public string GetOu()
        {
            return RunRetries(() => decoratedApi.GetOu());
        }

        /// <summary>
        /// Deletes instance key.
        /// </summary>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public void DeleteInstanceKey(Guid guid)
        {
            RunRetries(() => decoratedApi.DeleteInstanceKey(guid));
        }

        /// <summary>
        /// Updates instance key.
        /// </summary>
        /// <param name="guid"> </param>
        /// <param name="clearTextKey"> </param>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public void UpdateInstanceKey(Guid guid, string clearTextKey)
        {
            RunRetries(() => decoratedApi.UpdateInstanceKey(guid, clearTextKey));
        }

        /// <summary>
        /// Gets instance key.
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        /// <exception cref="FaultException<ManagementServerFaultCode>"></exception>
        public string GetInstanceKey(Guid guid)
        {
            return RunRetries(() => decoratedApi.GetInstanceKey(guid));
        }

        #endregion
    }
}
