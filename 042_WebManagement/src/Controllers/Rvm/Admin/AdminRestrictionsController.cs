/*
 * Admin controller for restriction policies. It forwards paging, create, update and delete calls
 * to the RestrictionsService, and reads per-policy USB restrictions through a web RVM proxy that
 * is disposed after each call.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Web.Http;
using Ralsalia.Common;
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
    public class AdminRestrictionsController : AdminRestApiController<RestrictionsService>
    {

        [HttpPost]
        public IQueryPage<RvmRestrictionWithEntitlementCount> NextRestrictions(GridParams gridParams)
        {
            return service.GetRestrictions(gridParams);
        }
        
        /// <summary>
        /// Uses the proxy rather than the service; restrictionId is nullable and is forwarded
        /// unchanged.
        /// </summary>
        public IList<RvmUsbRestriction> GetPolicyUsbRestrictions(long? restrictionId)
        {
            using (IWebRvmProxy webRvmProxy = webEnvObj.CreateWebRvmProxy())
            {
                return webRvmProxy.GetPolicyUsbRestrictions(restrictionId);
            }
        }
        
        /// <summary>
        /// The id from the route and the restriction from the body are passed separately; matching
        /// them is left to the service.
        /// </summary>
        [HttpPut]
        public RvmRestriction UpdateRestriction(Guid id, RvmRestriction restriction)
        {
            return service.UpdateRestriction(id, restriction);
        }

        [HttpPost]
        public RvmRestriction CreateRestriction(RvmRestriction restriction)
        {
            return service.CreateRestriction(restriction);
        }

        [HttpDelete]
        public void DeleteRestriction(Guid id)
        {
            service.DeleteRestriction(id);
        }

        /// <summary>
        /// Bulk form of DeleteRestriction that takes a list of GUIDs in the body.
        /// </summary>
        [HttpDelete]
        public void DeleteRestrictions(ItemGuidsRequest itemGuidsRequest)
        {
            service.DeleteRestrictions(itemGuidsRequest.Guids);
        }
        

    }
}
