/*
 * Gives access to an admin API loader and the web environment.
 */
using Web.Common.WebEnv;
using Ralsalia.Management.Common;

namespace Web.Management.MirageApi.Core
{
    public interface IApiEnvironment
    {
        IAdminApiLoader ConnectAdminApi();

        IWebEnv WebEnvironment { get; }
    }
}
