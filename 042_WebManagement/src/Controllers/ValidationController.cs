/*
 * Lets the UI check an entitlement name or an organizational unit through the RVM proxy. Each
 * action returns true when the proxy call completes and false when anything throws. The major code
 * it passes depends on whether OldValue is empty: the create-failure code when it is empty, the
 * update-failure code when it is not.
 */
using System.Web.Http;
using Web.Common.Proxy;
using Ralsalia.Common.Events;

namespace Web.Management.Controllers {
    public class ValidationController : BaseApiController {
        [HttpPost]
        public bool ValidateRvmEntitlementName(NewOldValuesRequest request) {
            bool result = false;
            try {
                using (IWebRvmProxy proxy = webEnvObj.CreateWebRvmProxy()) {
                    // The major code is only passed through to the proxy; the boolean result
                    // depends solely on whether the call throws.
                    ServerEventMajorCode majorCode = string.IsNullOrEmpty(request.OldValue) ? 
                        ServerEventMajorCode.CREATE_ENTITLEMENT_FAILED :
                        ServerEventMajorCode.UPDATE_ENTITLEMENT_FAILED;

                    proxy.ValidateRvmEntitlementNameAlreadyExists(request.NewValue, request.OldValue, majorCode);
                    result = true;
                }
            }
            catch { }
            return result;
        }
        [HttpPost]
        public bool ValidateOrganizationalUnit(NewOldValuesRequest request)
        {
            bool result = false;
            // An empty or null organizational unit is accepted at once, without creating a proxy.
            if (string.IsNullOrEmpty(request.NewValue))
            {
                return true;
            }
            try
            {
                using (IWebRvmProxy proxy = webEnvObj.CreateWebRvmProxy())
                {
                    ServerEventMajorCode majorCode = string.IsNullOrEmpty(request.OldValue) ?
                        ServerEventMajorCode.CREATE_ENTITLEMENT_FAILED :
                        ServerEventMajorCode.UPDATE_ENTITLEMENT_FAILED;

                    proxy.ValidateOrganizationalUnitExists(request.NewValue, majorCode);
                    result = true;
                }
            }
            catch { }
            return result;
        }
    }
    /// <summary>
    /// Request body shared by both actions; an empty OldValue marks a create rather than an update.
    /// </summary>
    public class NewOldValuesRequest {
        public string NewValue { get; set; }
        public string OldValue { get; set; }
    }
}
