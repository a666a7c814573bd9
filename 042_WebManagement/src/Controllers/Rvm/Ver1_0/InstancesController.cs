/*
 * Exposes instance operations over HTTP by passing each action to the inherited InstancesService,
 * or, for InstanceReady, to a web proxy from webEnvObj. Results are wrapped into JSON models.
 * Revoke, wipe, archive and delete first load the instance by GUID to get its numeric ID, because
 * those service calls take arrays of long IDs. Those actions send a one-element array and return
 * element zero of the result. The policy action supports conditional requests through
 * If-Modified-Since, and the key actions store and return at most one key per instance.
 */
using System.Collections.Generic;
using System.Net;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Management.Common;
using Web.Management.Models.Rvm.Ver1_0;
using Web.Management.Models.Rvm.Ver1_0.Exceptions;
using Web.Management.Services.Rvm.Ver1_0;
using System.Net.Http;
using System.Web.Http;
using System;
using Web.Management.Core;
using Web.Management.Core.Filters;
using Web.Management.Core.Serializer.Rvm.Ver1_0;
using Ralsalia.Common.Web;

namespace Web.Management.Controllers.Rvm.Ver1_0 {
    [ActionValidation(ForceToken = false)]
    public class InstancesController : RestApiController<InstancesService> {

        /// <summary>Gets all Instances</summary>
        /// <returns>The collection of Instances</returns>
        public IEnumerable<RvmInstanceWrapper> GetAllInstances() {
            // The service is called with false. The inherited Wrap converts each RvmInstanceInfo
            // into an RvmInstanceWrapper.
            return Wrap<Models.Rvm.Ver1_0.RvmInstanceWrapper, Ralsalia.Management.Common.RvmInstanceInfo>(service.GetAllInstances(false));
        }

        /// <summary>Gets an instance by its ID</summary>
        /// <param name="id">The ID of the desired instance</param>
        /// <returns>The instance</returns>
        [HttpGet]
        public HttpResponseMessage GetInstance(FusionGuid id) {
            var hrm = new HttpResponseMessage();
            Ralsalia.Management.Common.RvmInstanceInfo instance = service.GetInstance(id.Guid);
            hrm.StatusCode = HttpStatusCode.OK;
            hrm.Content = GetJsonContent(new RvmInstanceWrapper(instance));
            return hrm;
        }

        /// <summary>Instance register</summary>
        /// <param name="guid">The instance ID</param>
        /// <returns>Instance membership information</returns>
        [HttpGet]
        public HttpResponseMessage InstanceReady(FusionGuid guid) {
            // The log line writes "NULL" when the guid is null, but the proxy call below reads
            // guid.Guid.
            logger.DebugFormat("InstanceReady() for instance VM ID {0}", guid == null ? "NULL" : guid.Guid.ToString());
            var hrm = new HttpResponseMessage();

            // The using block disposes the proxy after InstanceReady returns, even though the
            // response is returned from inside the block.
            using (var webRvmProxy = webEnvObj.CreateWebRvmProxy()) {
                MembershipInfo membershipInfo = webRvmProxy.InstanceReady(guid.Guid);

                hrm.StatusCode = HttpStatusCode.OK;
                hrm.Content = GetJsonContent(new MembershipInfoWrapper(membershipInfo));
                return hrm;
            }
        }

        /// <summary>Gets an instance's policies by its ID</summary>
        /// <param name="guid">The ID of the desired instance</param>
        /// <returns>The instance policies</returns>
        [CustomActionAuthorize(ForceAuthorization = false)]
        public HttpResponseMessage GetInstancePolicies(FusionGuid guid) {
            var hrm = new HttpResponseMessage();
            DateTime? lastModified = null;
            // When the header is present it is converted to UTC and passed to the service as the
            // client's last-seen time. When it is absent, null is passed.
            if (this.Request.Headers.IfModifiedSince != null) {
                lastModified = Request.Headers.IfModifiedSince.Value.UtcDateTime;
            }
            Ralsalia.Management.Common.RvmRestrictionSettings settings = service.GetInstancePolicies(guid.Guid, lastModified);
            // The service's null result is answered with 304 Not Modified and no body. Any
            // settings are serialized by RvmConverters into a UTF-8 plain-text body instead of
            // JSON.
            if (settings != null) {
                hrm.StatusCode = HttpStatusCode.OK;
                string policyDictionary = RvmConverters.GetPolicyDictionary(settings);
                hrm.Content = new StringContent(policyDictionary, System.Text.Encoding.UTF8, "text/plain");
            } else {
                hrm.StatusCode = HttpStatusCode.NotModified;
            }
            return hrm;
        }

        /// <summary>Update an instance's retrictions</summary>
        /// <param name="id">The ID of the instance to be updated</param>
        /// <param name="instance">The instance wrapper containing the instance with the updated instance information</param>
        /// <returns>The updated instance</returns>
        [HttpPut]
        public HttpResponseMessage UpdateInstance(FusionGuid id, RvmInstanceWrapper instance) {
            // The stored Status and Revoked values are copied onto the incoming object before the
            // update, so a PUT cannot change them. Both casts assume the wrapped objects are
            // RvmRestrictionSettings.
            var existingInstance = service.GetInstance(id.Guid);
            instance.WrappedObject.Status = existingInstance.Status;
            ((RvmRestrictionSettings)instance.WrappedObject).Revoked = ((RvmRestrictionSettings)existingInstance).Revoked;
            Ralsalia.Management.Common.RvmInstanceInfo updatedInstance = service.UpdateInstance(id.Guid, instance.WrappedObject);

            var hrm = new HttpResponseMessage { Content = GetJsonContent(new RvmInstanceWrapper(updatedInstance)), 
                StatusCode = HttpStatusCode.OK };
            return hrm;
        }

        /// <summary>Revokes an instance's entitlement base on instance id.</summary>
        /// <param name="id">The ID of the instance to be updated</param>
        /// <returns>The updated instance</returns>
        [HttpPut]
        public HttpResponseMessage RevokeInstance(FusionGuid id) {
            // The lookup turns the GUID into the numeric ID that LockoutInstance needs. The
            // one-element array means result[0] is that instance after lockout.
            var instance = service.GetInstance(id.Guid);
            System.Collections.Generic.IList<Ralsalia.Management.Common.RvmInstanceInfo> result = service.LockoutInstance(new long[] { instance.ID });
            var hrm = new HttpResponseMessage { Content = GetJsonContent(new RvmInstanceWrapper(result[0])), 
                StatusCode = HttpStatusCode.OK };
            return hrm;
        }

        [HttpPut]
        public HttpResponseMessage WipeInstance(FusionGuid id) {
            var instance = service.GetInstance(id.Guid);
            // This follows the same pattern as RevokeInstance: look up by GUID, then pass a
            // one-element array of the numeric ID and return the first result.
            IList<RvmInstanceInfo> result = service.WipeInstances(new long[] { instance.ID });
            return new HttpResponseMessage { Content = GetJsonContent(new RvmInstanceWrapper(result[0])), StatusCode = HttpStatusCode.OK };
        }

        [HttpPut]
        public HttpResponseMessage ArchiveInstance(FusionGuid id) {
            var instance = service.GetInstance(id.Guid);            
            // This is the same single-ID pattern, sending the instance's numeric ID to
            // ArchiveInstance.
            IList<RvmInstanceInfo> result = service.ArchiveInstance(new long[] { instance.ID });
            return new HttpResponseMessage { Content = GetJsonContent(new RvmInstanceWrapper(result[0])), StatusCode = HttpStatusCode.OK };
        }

        [HttpPut]
        public HttpResponseMessage ReactivateInstance(FusionGuid id) {
            // Reactivation takes the GUID directly, so no lookup by numeric ID is needed here.
            RvmInstanceInfo result = service.ReactivateInstance(id.Guid);
            return new HttpResponseMessage { Content = GetJsonContent(new RvmInstanceWrapper(result)), StatusCode = HttpStatusCode.OK };
        }

        /// <summary>Update an instance's reported status</summary>
        /// <param name="id">The ID of the instance to be updated</param>
        /// <param name="status">The wrapper containing the updated instance status</param>
        /// <returns>OK or notFound</returns>
        [CustomActionAuthorize(ForceAuthorization = false)]
        [HttpPut]
        public HttpResponseMessage UpdateInstanceStatus(FusionGuid id, RvmInstanceStatusWrapper status) {
            var hrm = new HttpResponseMessage();
            // The status wrapper's inner object is stored as it is. The response carries no body,
            // only OK.
            service.UpdateInstanceStatus(id.Guid, status.WrappedObject);
            hrm.StatusCode = HttpStatusCode.OK;
            return hrm;
        }

        /// <summary>Register an instance</summary>
        /// <param name="req">The user, entitlement and instance VM of the instance to be registered</param>
        /// <returns>The restrictions of the newly registered instance</returns>
        [HttpPost]
        public HttpResponseMessage RegisterInstance(RegisterInstanceRequest req) {
            var hrm = new HttpResponseMessage();
            // A missing FusionGuid becomes Guid.Empty, so the service receives an empty GUID
            // instead of a null reference. This holds for both IDs.
            Guid entitlementId = req.EntitlementId == null ? Guid.Empty : req.EntitlementId.Guid;
            Guid instanceVmId = req.InstanceVmId == null ? Guid.Empty : req.InstanceVmId.Guid;
            RvmRestrictionSettings restrictions = service.RegisterInstance(req.UserId, entitlementId, instanceVmId);
            hrm.StatusCode = HttpStatusCode.OK;
            // The response carries the restriction settings that the service returns for the newly
            // registered instance.
            hrm.Content = GetJsonContent<RestrictionSettingsWrapper>(new RestrictionSettingsWrapper(restrictions));
            return hrm;
        }

        /// <summary>Delete an instance</summary>
        /// <param name="id">The id of the instance to be deleted</param>
        /// <returns>http result code</returns>
        [HttpDelete]
        public HttpResponseMessage DeleteInstance(FusionGuid id) {
            // The GUID is turned into the numeric ID, because RemoveInstances takes an array of
            // long IDs.
            var instance = service.GetInstance(id.Guid);
            service.RemoveInstances(new long[] { instance.ID });
            return new HttpResponseMessage { StatusCode = HttpStatusCode.OK };
        }

        #region instance keys

        [HttpDelete]
        public HttpResponseMessage DeleteInstanceKey(FusionGuid id) {
            service.DeleteInstanceKey(id.Guid);
            return new HttpResponseMessage { StatusCode = HttpStatusCode.OK };
        }

        [HttpPut]
        public HttpResponseMessage UpdateInstanceKey(FusionGuid id, KeysWrapper keysWrapper) {            
            // Only the first key is stored. For example, ["a","b"] stores "a", and an empty array
            // stores null. A null Keys array makes Enumerable.Any throw ArgumentNullException.
            service.UpdateInstanceKey(id.Guid, System.Linq.Enumerable.Any(keysWrapper.Keys) ? System.Linq.Enumerable.First(keysWrapper.Keys) : null);
            return new HttpResponseMessage { StatusCode = HttpStatusCode.OK};
        }

        [HttpGet]
        public HttpResponseMessage GetInstanceKey(FusionGuid id) {
            string vmKey = service.GetInstanceKey(id.Guid);
            // A null or empty stored key becomes an empty array. Any other key becomes a
            // one-element array, so the response holds at most one key.
            var keys = new InstanceKeys(string.IsNullOrEmpty(vmKey) ? new string[0] : new string[] { vmKey });            
            var hrm = new HttpResponseMessage { StatusCode = HttpStatusCode.OK, 
                Content = GetJsonContent(new InstanceKeysWrapper(keys)) };
            return hrm;
        }
        #endregion

        /// <summary>
        /// Request body for UpdateInstanceKey. Only its first element is used.
        /// </summary>
        public class KeysWrapper {
            public string[] Keys { get; set; }
        }

        /// <summary>
        /// Request body for RegisterInstance. A null EntitlementId or InstanceVmId is turned into
        /// Guid.Empty by that action.
        /// </summary>
        public class RegisterInstanceRequest {
            public string UserId { get; set; }
            public FusionGuid EntitlementId { get; set; }
            public FusionGuid InstanceVmId { get; set; }

            public override string ToString() {
                return string.Format("[UserId={0}, EntitlementId={1}, InstanceVmId={2}]", UserId, EntitlementId, InstanceVmId);
            }
        } 
    }
}
