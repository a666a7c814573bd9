/*
 * Admin controller for instances. Most actions forward item lists or ids to the InstancesService,
 * while the two paging actions first fold an optional restriction id into the grid filter.
 * AddRestrictionIdIfNeeded changes the incoming request in place so the service sees a single
 * filter tree, and GetRestrictionFilter builds the AND node it grafts onto. USB restrictions are
 * read through a web RVM proxy that is disposed after the call.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Web.Http;
using Ralsalia.Common;
using System.Drawing;
using System.Drawing.Imaging;
using System.Web;
using Web.Management.Core;
using Web.Management.Core.Search;
using Web.Management.Services.Rvm.Ver1_0;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Web.Common.Proxy;
using Web.Common;
using Web.Management.Services;
using Web.Management.Core.Utils;

namespace Web.Management.Controllers.Rvm.Admin
{
    public class AdminInstancesController : AdminRestApiController<InstancesService>
    {


        public class ChangePolicyRequest
        {
            public IList<Guid> Guids { get; set; }
            public Guid PolicyGuid { get; set; }
        }

        /// <summary>
        /// Grid paging parameters plus an optional restriction id; null means no restriction filter
        /// is added.
        /// </summary>
        public class NextInstancesRequest : GridParams
        {
            public int? RestrictionId { get; set; }
        }

        [HttpPost]
        public IQueryPage<RvmInstanceInfo> NextInstances(NextInstancesRequest req)
        {
            AddRestrictionIdIfNeeded(req);
            return service.GetInstances(req);
        }
 
        [HttpPost]
        public IQueryPage<RvmInstanceInfo> NextInstancesExcludeDeleted(NextInstancesRequest req)
        {
            AddRestrictionIdIfNeeded(req);
            return service.GetInstancesExcludeObsolete(req);
        }

        /// <summary>
        /// Combines filters by position. With RestrictionId 5 and an existing filter F, FilterData
        /// becomes an AND node whose children are [restriction id == 5, F]. With no existing
        /// filter, it is the AND node with only the equality child. With no RestrictionId, the
        /// request is left as it is.
        /// </summary>
        void AddRestrictionIdIfNeeded(NextInstancesRequest req)
        {
            if (req.RestrictionId == null)
            {
                return;
            }
            if (req.FilterData == null)
            {
                req.FilterData = GetRestrictionFilter((int)req.RestrictionId);
                return;
            }
            //AND FILTER not null - need to add restrictionId filter
            var saveFilter = req.FilterData;
            req.FilterData = GetRestrictionFilter((int)req.RestrictionId);
            // Takes the single equality child out of the fresh node before Children is replaced by
            // a two-slot array, so the equality stays first and the caller's filter comes second.
            FilterData dataFilter = req.FilterData.Children[0];
            req.FilterData.Children = new FilterData[2];
            req.FilterData.Children[0] = dataFilter;
            req.FilterData.Children[1] = saveFilter;
        }

        /// <summary>
        /// Builds a new AND node on every call, so the caller can replace its Children array
        /// without affecting any other request.
        /// </summary>
        FilterData GetRestrictionFilter(int restrictionId)
        {
            return new FilterData
            {
                Field = NewFilterExpressionBuilder.And,
                Children =
                    new[]
                    {
                        new FilterData
                        {
                            Field = (int) ElementProperties.RVM_INSTANCE_RESTRICTION_ID,
                            Operator = NewFilterExpressionBuilder.EqualTo,
                            Value = restrictionId
                        }
                    }
            };
        }

        [HttpPut]
        public RvmInstanceInfo UpdateInstanceRestrictionSettings(Guid id, RvmRestrictionSettings settings)
        {
            return service.UpdateInstancePolicy(id, settings, true);

        }

        [HttpPut]
        public IList<RvmInstanceInfo> ChangePolicy(ChangePolicyRequest req)
        {
            return service.ChangePolicy(req.PolicyGuid, req.Guids);
        }

        /// <summary>
        /// Reads USB restrictions through a proxy opened for this call; the nullable id is
        /// forwarded as is, including null.
        /// </summary>
        public IList<RvmUsbRestriction> GetInstanceUsbRestrictions(long? instanceId)
        {
            using (IWebRvmProxy webRvmProxy = webEnvObj.CreateWebRvmProxy())
            {
                return webRvmProxy.GetInstanceUsbRestrictions(instanceId);
            }
        }


        [HttpPut]
        public IList<RvmInstanceInfo> UpdateRestrictionSettingsMultipleInstances(RvmRestrictionSettingsMultipleInstances settings)
        {
            return service.UpdateInstancePolicyMultipleInstances(settings);
        }

        [HttpPost]
        public IList<RvmInstanceInfo> LockoutInstance(ItemIdsRequest itemIdsRequest)
        {
            return service.LockoutInstance(itemIdsRequest.ItemIds);
        }

        [HttpPost]
        public IList<RvmInstanceInfo> ReactivateInstances(ItemIdsRequest itemIdsRequest)
        {
            return service.ReactivateInstances(itemIdsRequest.ItemIds);
        }
        
        [HttpPost]
        public RvmInstanceInfo ReactivateInstance(Guid id)
        {
            return service.ReactivateInstance(id);
        }

        /// <summary>
        /// Returns nothing to the caller, whereas wipe, archive, lockout and reactivate return the
        /// affected instances from the service.
        /// </summary>
        [HttpDelete]
        public void RemoveInstance(ItemIdsRequest itemIdsRequest)
        {
            service.RemoveInstances(itemIdsRequest.ItemIds);
        }

        [HttpPost]
        public IList<RvmInstanceInfo> WipeInstance(ItemIdsRequest itemIdsRequest)
        {
            return service.WipeInstances(itemIdsRequest.ItemIds);
        }

        [HttpPost]
        public IList<RvmInstanceInfo> ArchiveInstance(ItemIdsRequest itemIdsRequest)
        {
            return service.ArchiveInstance(itemIdsRequest.ItemIds);
        }

        /// <summary>
        /// Loads the full instance and returns only its source VM's image, the same
        /// RvmSourceVmImage type that ImageConverterController produces.
        /// </summary>
        [HttpGet]
        public RvmSourceVmImage GetInstanceImage(Guid instanceId)
        {
            var instance = service.GetInstance(instanceId);
            return instance.SourceVm.Image;
        }
    }
}
