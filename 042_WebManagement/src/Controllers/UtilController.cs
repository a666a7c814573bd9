/*
 * Answers status queries about the management server through a service proxy that is created anew
 * for each call on webEnvObj. Reachability is tested by making a call whose result is thrown away.
 * Only an EndpointNotFoundException counts as offline. GetManagementServerStatusAndLicense runs
 * that test first and asks for license information only when the server answered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Web.Mvc;
using Ralsalia.Common.Logger;
using Ralsalia.Management.Common;
using Web.Management.Core.Utils;

namespace Web.Management.Controllers
{
    public class UtilController : BaseApiController
    {
        private const string OnLine = "online";

        public AdData ActiveDirectoryData()
        {
            return webEnvObj.CreateProxy().ListAdData();
        }

        public IDictionary<string, bool> GetManagementServerStatus()
        {
            bool online = true;
            try
            {
                // The permissions are never used; the call only tests whether the endpoint
                // answers. Any other exception is not caught and reaches the caller.
                var permissions = webEnvObj.CreateProxy().GetPermissions(); // Empty invokation
            }
            catch (EndpointNotFoundException)
            {
                online = false;
            }
            logger.TraceFormat("Management server status got, online: {0}", online);
            return new Dictionary<string, bool>
				{
					{
						OnLine, online
					}
				};
        }

        public IDictionary<string, object> GetManagementServerStatusAndLicense()
        {
            IDictionary<string, bool> managementServerStatus = GetManagementServerStatus();
            // Reading the key directly cannot fail, because GetManagementServerStatus always adds
            // it.
            var ret = new Dictionary<string, object>
				{
					{OnLine, managementServerStatus[OnLine]}
				};

            bool online;
            if (managementServerStatus.TryGetValue(OnLine, out online))
            {
                // When offline, no license call is made and the result holds only the "online"
                // key.
                if (online)
                {
                    var license = webEnvObj.CreateProxy().GetLicenseInfo();
                    ret.Add("license", license);
                    // An expiration equal to DateTime.MaxValue is logged as "Perpetual" instead of
                    // as a date.
                    logger.TraceFormat("License got: expires {0}", license.Expiration == DateTime.MaxValue
                                                                   ? "Perpetual"
                                                                   : license.Expiration.ToString());
                }
            }

            return ret;
        }

        public IDictionary<string, object> GetMongoStatus()
        {
            logger.Debug("Checking mongo status");
            var warningMessage = webEnvObj.CreateProxy().ManagementHighAvailabilityWarningMessage();

            // A null message is stored as an empty string, which also keeps kv.Value.ToString()
            // below from meeting null. showWarning is 1 for any non-empty message and 0 otherwise.
            var result = new Dictionary<string, object>
				{
					{"message", warningMessage ?? string.Empty},
					{"showWarning", (string.IsNullOrEmpty(warningMessage) ? 0 : 1)}
				};

            logger.DebugFormat("Mongo status result: {0}",
                "{" + string.Join(",", result.Select(kv => kv.Key.ToString() + "=" + kv.Value.ToString()).ToArray()) + "}");
            return result;
        }
    }
}
