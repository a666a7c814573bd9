/*
 * Returns the server name and the ApiVersion app setting, and answers HEAD with a bare 200 OK.
 * Both actions carry ForceAuthorization set to false, and the controller carries ForceToken set to
 * false.
 */
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Collections.Generic;
using System.Web.Http;
using Web.Management.Core.Filters;

namespace Web.Management.Controllers.Rvm.Ver1_0 {
    [ActionValidation(ForceToken = false)]
    public class VersionController : BaseApiController {

        [CustomActionAuthorize(ForceAuthorization = false)]
        public IDictionary<string, string> GetVersion() {
            return new Dictionary<string, string> { 
                { "server", "Restricted VM Server" },
                { "version", ConfigurationManager.AppSettings["ApiVersion"] }
            };
        }

        [CustomActionAuthorize(ForceAuthorization = false)]
        public HttpResponseMessage Head() {
            return new HttpResponseMessage(HttpStatusCode.OK);
        }
    }
}
