/*
 * Serves instance operations by forwarding them to the Rvm proxies. Most public methods log, open
 * a proxy from webEnvObj inside a using block so it is disposed after the call, and return the
 * proxy's result. Listing turns GridParams into PageProperties, or uses EmptyPageProperties when
 * none are given. The exclude-obsolete variant first puts any caller filter under an AND with an
 * obsolete-is-false condition. The status update and instance policy lookup use
 * CreateWebRvmPublicProxy instead, and wipe and lockout also send the current HTTP user's name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Management.Common;
using Web.Management.Core.Search;

namespace Web.Management.Services.Rvm.Ver1_0
{
    public class InstancesService : BaseRvmService
    {

        public InstancesService(Common.WebEnv.IWebEnv webEnv)
            : base(webEnv)
        {
            
        }

        public IEnumerable<RvmInstanceInfo> GetAllInstances(bool includeObsolete = false)
        {
            // With no grid parameters, "exclude obsolete" asks for every non-obsolete instance in
            // one page.
            return includeObsolete ? GetInstances(null).Elements : GetInstancesExcludeObsolete(null).Elements;
        }

        /// <summary>
        /// Returns one page exactly as the proxy builds it; a null gridParams sends
        /// EmptyPageProperties unchanged, with no filter added.
        /// </summary>
        public IQueryPage<RvmInstanceInfo> GetInstances(GridParams gridParams)
        {
            var pageProperties = gridParams == null ? EmptyPageProperties : GetPageProperties(gridParams);
            logger.TraceFormat("NextInstances , Page Properties:'{0}'", pageProperties);
            using (var proxy = webEnvObj.CreateWebRvmProxy())
                return proxy.NextInstances(pageProperties);
        }

        public IQueryPage<RvmInstanceInfo> GetInstancesExcludeObsolete(GridParams gridParams)
        {
            // Null grid parameters mean an empty page request; it gets the obsolete filter as the
            // grid's page does.
            if (gridParams == null)
            {
                // GetInstances(null) would send EmptyPageProperties unchanged, so the filtered
                // request is built here instead, taking page index and size from
                // EmptyPageProperties and passing null as the first argument.
                var pageProperties = new PageProperties(null, NewFilterExpressionBuilder.BuildFilterExpression(GetExcludeInstanceFilterData()),
                    EmptyPageProperties.PageIndex, EmptyPageProperties.PageSize);
                logger.TraceFormat("NextInstances , Page Properties:'{0}'", pageProperties);
                using (var proxy = webEnvObj.CreateWebRvmProxy())
                    return proxy.NextInstances(pageProperties);
            }
            else
            {
                if (gridParams.FilterData == null)
                {
                    // With no caller filter, the obsolete condition becomes the whole filter.
                    gridParams.FilterData = GetExcludeInstanceFilterData();
                }
                else
                {
                    var excludeInstanceFilterData = gridParams.FilterData;  // contains the search crieteria
                    gridParams.FilterData = GetExcludeInstanceFilterData(); // contains a filter for excluding deleted machines
                    // The AND node's children are rebuilt as the obsolete condition followed by
                    // the caller's whole filter tree, e.g. a name search N becomes
                    // AND(obsolete=false, N). The caller's GridParams object is changed in place.
                    var ff1 = gridParams.FilterData.Children[0];
                    gridParams.FilterData.Children = new FilterData[2];
                    gridParams.FilterData.Children[0] = ff1;
                    gridParams.FilterData.Children[1] = excludeInstanceFilterData;
                }
            }
            // GetInstances converts the augmented filter through GetPageProperties.
            return GetInstances(gridParams);
        }

        public RvmInstanceInfo GetInstance(Guid id)
        {
            logger.TraceFormat("GetInstance, instanceId:'{0}'", id);
            using (var proxy = webEnvObj.CreateWebRvmProxy())
            {
                return proxy.GetInstance(id);
            }
        }

        public RvmRestrictionSettings GetInstancePolicies(Guid guid, DateTime? ifModifiedSince)
        {
            logger.TraceFormat("GetInstancePolicies, instanceId:'{0}'", guid);
            // ifModifiedSince is passed through unchanged, null included.
            using (var proxy = webEnvObj.CreateWebRvmPublicProxy())
                return proxy.GetRvmRestrictionForInstance(guid, ifModifiedSince);
        }

        public RvmInstanceInfo UpdateInstance(Guid guid, RvmInstanceInfo instance)
        {
            logger.DebugFormat("UpdateInstance istnceId:'{0}', instance:'{1}'", guid, instance);
            using (var proxy = webEnvObj.CreateWebRvmProxy())
            {
                // The id argument replaces any Guid in the body. Only restriction settings, status
                // and user are sent; other fields of instance are not passed to the proxy.
                instance.Guid = guid;
                return proxy.UpdateInstance(instance.Guid, instance.RestrictionSettings, instance.Status, instance.User);
            }
        }

        public void UpdateInstanceStatus(Guid id, RvmInstanceStatus status)
        {
            logger.DebugFormat("UpdateInstanceStatus instanceId:'{0}', status:'{1}'", id, status);
            using (var proxy = webEnvObj.CreateWebRvmPublicProxy())
                proxy.UpdateInstanceStatus(id, status);
        }

        public RvmRestrictionSettings RegisterInstance(string userId, Guid entitlementId, Guid instanceVmId)
        {
            logger.DebugFormat("RegisterInstance userId:'{0}', entitlementId:'{1}', instanceVmId:'{2}'", userId, entitlementId, instanceVmId);
            using (var proxy = webEnvObj.CreateWebRvmProxy())
                return proxy.RegisterInstance(userId, entitlementId, instanceVmId);
        }

        public void RemoveInstances(IList<long> instancesIds)
        {
            // instancesIds must be non-null, because Count is read for the log before the proxy is
            // opened.
            logger.DebugFormat("Remove {0} instance(s)", instancesIds.Count);
            using (var proxy = webEnvObj.CreateWebRvmProxy())
                proxy.DeleteInstances(instancesIds);
        }

        public IList<RvmInstanceInfo> WipeInstances(IList<long> instancesIds)
        {
            logger.DebugFormat("Wipe {0} instance(s)", instancesIds.Count);
            using (var proxy = webEnvObj.CreateWebRvmProxy())
                return proxy.WipeInstances(instancesIds, HttpContext.Current.User.Identity.Name);
        }

        public IList<RvmInstanceInfo> ArchiveInstance(IList<long> instancesIds)
        {
            logger.DebugFormat("Archive {0} instance(s)", instancesIds.Count);
            using (var proxy = webEnvObj.CreateWebRvmProxy())
                return proxy.ArchiveInstances(instancesIds);
        }

        public RvmInstanceInfo UpdateInstancePolicy(Guid id, RvmRestrictionSettings settings, bool forWeb = false)
        {
            logger.DebugFormat("UpdateInstancePolicy, ID:'{0}', Settings:'{1}'", id, settings);
            using (var proxy = webEnvObj.CreateWebRvmProxy())
            {
                // The stored instance is read first to supply the current Revoked flag, status and
                // user for the update.
                var inst = proxy.GetInstance(id);

                // never allow revoking from the web (only from client)
                if (forWeb)
                    settings.Revoked = inst.Revoked;

                inst.RestrictionSettings = settings;
                // The stored status and user are sent unchanged, so only the restriction settings
                // change.
                return proxy.UpdateInstance(id, settings, inst.Status, inst.User);
            }
        }

        public IList<RvmInstanceInfo> UpdateInstancePolicyMultipleInstances(RvmRestrictionSettingsMultipleInstances settings)
        {
            logger.DebugFormat("UpdateInstancePolicyMultipleInstances, Settings:'{0}'", settings);
            using (var proxy = webEnvObj.CreateWebRvmProxy())
            {
                return proxy.UpdateMultipleInstances(settings );
            }
        }

        public IList<RvmInstanceInfo> LockoutInstance(IList<long> instancesIds)
        {
            logger.DebugFormat("Lockout {0} instances(s)", instancesIds.Count);
            using (var proxy = webEnvObj.CreateWebRvmProxy())
                return proxy.LockoutInstances(instancesIds, HttpContext.Current.User.Identity.Name);
        }

        public IList<RvmInstanceInfo> ReactivateInstances(IList<long> instancesIds)
        {
            logger.DebugFormat("Reactivate {0} instances(s)", instancesIds.Count);
            using (var proxy = webEnvObj.CreateWebRvmProxy())
                return proxy.ReactivateInstances(instancesIds );
        }

        public RvmInstanceInfo ReactivateInstance(Guid id)
        {
            RvmInstanceInfo instance;
            using (var proxy = webEnvObj.CreateWebRvmProxy())
            {
                logger.DebugFormat("ReactivateInstance {0}.", id);
                // The proxy is disposed before the instance is returned.
                instance = proxy.ReactivateInstance(id);
            }
            return instance;
        }

        /// <summary>
        /// Returns a fresh AND node with one child that compares RVM_INSTANCE_OBSOLETE (operator 0)
        /// to "false". A new object per call keeps the in-place edits made in
        /// GetInstancesExcludeObsolete from carrying into later requests.
        /// </summary>
        private FilterData GetExcludeInstanceFilterData()
        {
            var excludeObsoleteFilter = new FilterData()
                                        {
                                            Field = NewFilterExpressionBuilder.And,
                                            Children = new FilterData[1]
                                                       {
                                                           new FilterData()
                                                           {
                                                               Field = (int) ElementProperties.RVM_INSTANCE_OBSOLETE,
                                                               Operator = 0,
                                                               Value = "false" // get only non-obsolete machines
                                                           }
                                                       }
                                        };
            return excludeObsoleteFilter;
            
        }

        public void DeleteInstanceKey(Guid id)
        {
            logger.DebugFormat("DeleteInstanceKey, Guid:'{0}'", id);
            using (var proxy = webEnvObj.CreateWebRvmProxy())
                proxy.DeleteInstanceKey(id);
        }

        public void UpdateInstanceKey(Guid id, string clearTextKey)
        {
            logger.DebugFormat("UpdateInstanceKey, Guid:'{0}'", id);
            // Only the Guid is logged; the clear-text key goes straight to the proxy.
            using (var proxy = webEnvObj.CreateWebRvmProxy())
                proxy.UpdateInstanceKey(id, clearTextKey);
        }

        public string GetInstanceKey(Guid id)
        {
            logger.DebugFormat("GetInstanceKey, Guid:'{0}'", id);
            using (var proxy = webEnvObj.CreateWebRvmProxy())
                return proxy.GetInstanceKey(id);
        }

        /// <summary>
        /// Change policy for specific instances
        /// </summary>
        /// <param name="policyGuid"></param>
        /// <param name="guids"></param>
        /// <returns></returns>
        public IList<RvmInstanceInfo> ChangePolicy(Guid policyGuid, IList<Guid> guids)
        {
            logger.DebugFormat("ChangePolicy, PolicyGuid:'{0}', InstancesGuilds: '{1}'", policyGuid, policyGuid);
            // A single proxy call moves all the listed instances to the policy, and the proxy's
            // list of updated instances is returned.
            using (var proxy = webEnvObj.CreateWebRvmProxy())
                return proxy.ChangePolicy(policyGuid, guids);


        }
    }
}
