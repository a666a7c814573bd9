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
using Web.Management.Core.Filters;

namespace Web.Management.Controllers.Rvm.Ver1_0 {
    /// <summary>
    /// Get, update and delete turn SourceVmNotFoundException into 404. Token validation is not
    /// forced for this controller.
    /// </summary>
    [ActionValidation(ForceToken = false)]
    public class SourceVmsController : RestApiController<SourceVmsService> {

        public IEnumerable<SourceVmWrapper> GetAllSourceVms() {
            // Wraps each source VM returned by the service for serialization.
            return Wrap<SourceVmWrapper, RvmSourceVm>(service.GetAllSourceVms());
        }

        /// <summary>Gets a source VM by its GUID</summary>
        /// <param name="id">The ID of the desired source VM</param>
        /// <returns>The desired source VM</returns>
        public HttpResponseMessage GetSourceVm(FusionGuid id) {
            var hrm = new HttpResponseMessage();
            try {
                // Only a missing source VM becomes 404. Other exceptions propagate out of the
                // action.
                RvmSourceVm sourceVm = service.GetSourceVm(id.Guid);
                hrm.StatusCode = HttpStatusCode.OK;
                hrm.Content = GetJsonContent(new SourceVmWrapper(sourceVm));
            } catch (SourceVmNotFoundException) {
                hrm.StatusCode = HttpStatusCode.NotFound;
            }
            return hrm;
        }

        /// <summary>Updates a source VM, associating it with a given gateway</summary>
        /// <param name="id">The ID of the source VM to be updated</param>
        /// <param name="sourceVm">The source VM wrapper containing the updated source VM</param>
        /// <returns>The updated source VM</returns>
        [HttpPut]
        public HttpResponseMessage UpdateSourceVm(FusionGuid id, SourceVmWrapper sourceVm) {
            var hrm = new HttpResponseMessage();
            try {
                // The ID from the route selects the VM. A missing VM yields 404 and no body is
                // returned.
                service.UpdateSourceVm(id.Guid, sourceVm.WrappedObject);
                hrm.StatusCode = HttpStatusCode.OK;
            } catch (SourceVmNotFoundException) {
                hrm.StatusCode = HttpStatusCode.NotFound;
            }
            return hrm;
        }

        /// <summary>Register a source VM</summary>
        /// <param name="sourceVm">The source VM to be registered</param>
        /// <returns>The registered source VM</returns>
        [HttpPost]
        public HttpResponseMessage RegisterSourceVm(SourceVmWrapper sourceVm) {
            // Responds 200 with an empty body. No not-found mapping applies, so service exceptions
            // propagate.
            service.CreateSourceVm(sourceVm.WrappedObject);
            return new HttpResponseMessage(HttpStatusCode.OK);
        }

        /// <summary>Delete a source VM</summary>
        /// <param name="id">The ID of the source VM to be deleted</param>
        [HttpDelete]
        public HttpResponseMessage DeleteSourceVm(FusionGuid id) {
            var hrm = new HttpResponseMessage();
            try {
                // A missing VM yields 404 rather than an error, and success returns no body.
                service.DeleteSourceVm(id.Guid);
                hrm.StatusCode = HttpStatusCode.OK;
            } catch (SourceVmNotFoundException) {
                hrm.StatusCode = HttpStatusCode.NotFound;
            }
            return hrm;
        }
    }
}
