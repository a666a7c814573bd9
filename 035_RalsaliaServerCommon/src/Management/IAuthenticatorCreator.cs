using Ralsalia.Server.Common.Management.Server.Server.Security.Authentication;

namespace Ralsalia.Server.Common.Management
{
    /// <summary>
    /// Makes the parts that decide who the callers of the server's services are and which roles
    /// they hold.
    /// </summary>
    public interface IAuthenticatorCreator
    {
        IAuthenticator CreateAuthenticator();

        IAdWrapper CreateAdWrapper();

        IActiveDirectoryAutenticatorCache GetAuthenticatorCache();
    }
}
