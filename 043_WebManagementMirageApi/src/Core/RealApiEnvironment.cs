/*
 * Links the API environment to the live web environment. The web environment is RealWebEnv's
 * shared instance, and the admin API loader is taken from a proxy created from it.
 */
using System.ServiceModel.Channels;
using Ralsalia.Common;
using Ralsalia.Management.Common;
using System.ServiceModel;
using Web.Common.WebEnv;

namespace Web.Management.MirageApi.Core
{
    [Doc(@"RealApiEnvironment")]
    /// <exclude />
    public class RealApiEnvironment : IApiEnvironment
    {
        [Doc(@"ConnectAdminApi")]
        public IAdminApiLoader ConnectAdminApi()
        {
            return WebEnvironment.CreateProxy().GetApiProxy();
        }

        [Doc(@"WebEnvironment")]
        public IWebEnv WebEnvironment
        {
            get { return RealWebEnv.Instance; }
        }
    }
}
