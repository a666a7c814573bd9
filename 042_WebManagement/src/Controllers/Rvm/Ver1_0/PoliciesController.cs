using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Ralsalia.Common;
using Ralsalia.Management.Common;
using Web.Management.Core.Filters;
using Web.Management.Models.Rvm.Ver1_0;
using Web.Management.Services.Rvm.Ver1_0;

namespace Web.Management.Controllers.Rvm.Ver1_0
{
    /// <summary>
    /// REST controller to manipulate RVM polices
    /// </summary>
    /// <remarks>
    /// By default, Asp.NET tries to map GET to "GetMethodName".
    /// Therefore, GetPolicy, GetAllPolicies and DeleteInstance can use auto-mapping to the
    /// appropriate HTTP-Verbs.
    /// </remarks>
    [ActionValidation(ForceToken = false)]
    public class PoliciesController : RestApiController<RestrictionsService>
    {
        /// <summary>
        /// Gets a policy by it's ID
        /// </summary>
        /// <param name="id">The ID of the policy to get</param>
        /// <returns>An HttpResponseMessage with json content describing the RVM policy</returns>
        public HttpResponseMessage GetPolicy(FusionGuid id)
        {
            // The body is always wrapped in RvmPolicyWrapper and sent with status 200.
            var response = new HttpResponseMessage();

            // get the policy
            var policy = service.GetRestriction(id.Guid);

            // prepare the http response
            response.StatusCode = HttpStatusCode.OK;
            response.Content = GetJsonContent<RvmPolicyWrapper>(new RvmPolicyWrapper(policy));

            return response;
        }
        
        /// <summary>
        /// Gets all policies in a JSON format
        /// </summary>
        /// <returns>An IEnumerable of RvmPolicyWithCountWrapper</returns>
        public IEnumerable<RvmPolicyWithCountWrapper> GetAllPolicies()
        {
            // Each restriction and its entitlement count is wrapped for JSON output.
            return Wrap<RvmPolicyWithCountWrapper, RvmRestrictionWithEntitlementCount>(service.GetAllRestrictions());
        }

        /// <summary>
        /// Creates a policy, answering with the created policy in GetPolicy's form.
        /// </summary>
        [HttpPost]
        public HttpResponseMessage CreatePolicy(RvmRestriction policy)
        {
            return new HttpResponseMessage { StatusCode = HttpStatusCode.OK, Content = GetJsonContent(new RvmPolicyWrapper(service.CreateRestriction(policy))) };
        }

        /// <summary>
        /// Updates the policy of the given ID, answering with the updated policy in GetPolicy's form.
        /// </summary>
        [HttpPut]
        public HttpResponseMessage UpdatePolicy(FusionGuid id, RvmRestriction policy)
        {
            return new HttpResponseMessage { StatusCode = HttpStatusCode.OK, Content = GetJsonContent(new RvmPolicyWrapper(service.UpdateRestriction(id.Guid, policy))) };
        }
        
        #region Delete

        /// <summary>
        /// Deletes an RVM policy by id.
        /// </summary>
        /// <param name="id">The ID of the policy to delete</param>
        /// <returns>An HttpResponseMessage indicating whether the operation was successful</returns>
        [HttpDelete]
        public HttpResponseMessage DeleteInstance(FusionGuid id)
        {
            // The single id is sent through the bulk delete as a one-element array. The reply is
            // 200 once that call returns without throwing.
            service.DeleteRestrictions(new[] { id.Guid });
            
            return new HttpResponseMessage { StatusCode = HttpStatusCode.OK };
        }
        #endregion
    }
}
