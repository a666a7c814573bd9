using Ralsalia.Server.Common.Management.Server.Server.Security.Authentication;

namespace Ralsalia.Server.Common.Environments
{
    public interface IAuthenticatorCreator
    {
        IAuthenticator CreateAuthenticator();
    }
}
