/*
 * Exposes entitlement operations over HTTP by passing each action to the inherited
 * EntitlementsService and turning its results into wrapper models or status codes. The
 * domain-qualified actions first ask the service for a fully qualified login name and then reuse
 * the plain user actions. Create and delete return an empty OK response. Only delete turns a
 * not-found entitlement into 404, and any other service exception propagates out of the action.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Web.Management.Models.Rvm.Ver1_0.Exceptions;
using Web.Management.Services.Rvm.Ver1_0;
using System.Net.Http;
using Web.Management.Core.Filters;

namespace Web.Management.Controllers.Rvm.Ver1_0 {
    [ActionValidation(ForceToken = false)]
    public class EntitlementsController : RestApiController<EntitlementsService> {

        public IEnumerable<Models.Rvm.Ver1_0.RvmEntitlementWrapper> GetAllEntitlements() {
            // The inherited Wrap takes the wrapper and wrapped types as type arguments and
            // converts each RvmEntitlementInfo from the service into the API model.
            return Wrap<Models.Rvm.Ver1_0.RvmEntitlementWrapper, Ralsalia.Management.Common.RvmEntitlementInfo>(service.GetAllEntitlements());
        }

        /// <summary>Gets all source VMs entitled to a user</summary>
        /// <param name="userName">The user principal name</param>
        /// <returns>The user's source VM selection IDs and wrappers</returns>
        public IEnumerable<Models.Rvm.Ver1_0.SourceVMsForUserWrapper> GetSourceVMsForUser(string userName) {
            return Wrap<Models.Rvm.Ver1_0.SourceVMsForUserWrapper, Ralsalia.Management.Common.RvmEntitlementInfo>(service.GetSourceVMsForUser(userName));
        }

        public IEnumerable<Models.Rvm.Ver1_0.SourceVMsForUserWrapper> GetSourceVMsForUserWithDomain(string domain, string userName) {
            // The service combines the domain and user name into one login name, so this action
            // returns the same result as calling GetSourceVMsForUser with that name directly.
            string fqln = service.GetFullyQualifiedLoginName(domain, userName);
            return GetSourceVMsForUser(fqln);
        }

        /// <summary>Gets the entitlement of a user to a source VM</summary>
        /// <param name="userName">The user name</param>
        /// <param name="sourceVmId">The source VM id</param>
        /// <returns>The user's source VM selection ID and wrapper</returns>
        public HttpResponseMessage GetEntitlementForUser(string userName, FusionGuid sourceVmId) {
            var hrm = new HttpResponseMessage();
            // Nothing is caught here, so a null sourceVmId or a service failure propagates instead
            // of producing a status code.
            Ralsalia.Management.Common.RvmEntitlementInfo entitlement = service.GetEntitlementForUser(userName, sourceVmId.Guid);
            hrm.StatusCode = HttpStatusCode.OK;
            hrm.Content = GetJsonContent(new Models.Rvm.Ver1_0.SourceVMsForUserWrapper(entitlement));
            return hrm;
        }

        public HttpResponseMessage GetEntitlementForDomainUser(string domain, string userName, FusionGuid sourceVmId) {
            string fqln = service.GetFullyQualifiedLoginName(domain, userName);
            return GetEntitlementForUser(fqln, sourceVmId);
        }

        /// <summary>Creates a new entitlement as a combination of a few parameters</summary>
        /// <param name="request">the parameters of the new entitlement</param>
        /// <returns>the result message</returns>
        public HttpResponseMessage CreateEntitlement(CreateEntitlementRequest request) {
            // The request's ToString includes only UserId, SourceVmId and Policy, so the other
            // fields never appear in this log line.
            this.logger.DebugFormat("Creating entitlement: {0}", request);

            HttpResponseMessage hrm = new HttpResponseMessage();

            // The format gives year, month, day, hour, minute and second, then up to three
            // fraction digits with trailing zeros dropped (FFF). So 120 ms gives "12" and 0 ms
            // gives nothing, the names vary in length, and two creations in the same millisecond
            // get the same name.
            string generatedName = string.Format("Entitlement_{0}", DateTime.UtcNow.ToString("yyyyMMddHHmmssFFF"));
            
            // SourceVmId must be non-null because its Guid is read here. All the other fields go
            // to the service as they are.
            service.CreateEntitlement(request.UserId, request.SourceVmId.Guid, request.Policy, 
                generatedName, request.DomainInfo, request.Url,
                request.PolicyNames, request.CertTemplate, request.RootCaCerts, request.Reuse,
                request.MacAddressRangeStart, request.MacAddressRangeEnd);

            // No body is returned. Callers only learn that the service call did not throw.
            hrm.StatusCode = HttpStatusCode.OK;
            return hrm;
        }

        /// <summary>Deletes an entitlement</summary>
        /// <param name="id">the id of the entitlement</param>
        public HttpResponseMessage DeleteEntitlement(Guid id) {
            var hrm = new HttpResponseMessage();
            try {
                service.DeleteEntitlement(id);
                hrm.StatusCode = HttpStatusCode.OK;
            } catch (EntitlementNotFoundException) {
                hrm.StatusCode = HttpStatusCode.NotFound;
            }
            return hrm;
        }

        /// <summary>
        /// Request body for CreateEntitlement. Each property maps to one argument of the service
        /// call, and the generated name is added alongside them.
        /// </summary>
        public class CreateEntitlementRequest {
            public string UserId { get; set; }
            public FusionGuid SourceVmId { get; set; }
            public string Policy { get; set; }
            public string Url { get; set; }
            public DomainInfo DomainInfo { get; set; }
            public string PolicyNames { get; set; }
            public string CertTemplate { get; set; }
            public bool RootCaCerts { get; set; }
            public bool Reuse { get; set; }
            public long MacAddressRangeStart { get; set; }
            public long MacAddressRangeEnd { get; set; }

            public override string ToString() {
                return string.Format("[UserId={0}, SourceVmId={1}, Policy={2}]", UserId, SourceVmId, Policy);
            }
        }
    }
}
