using System.Collections.Generic;
using System.Linq;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Management.Server.Server.Security.Authentication;

namespace Ralsalia.Server.Common.Management
{
    /// <summary>
    /// Decides the callers' roles through Active Directory, a role's members being the domain
    /// groups (and users) the database adds to it; the answers are kept in one cache.
    /// </summary>
    public class AuthenticatorCreator : IAuthenticatorCreator
    {
        private readonly IDatabaseEnvironment environment;
        private readonly IActiveDirectoryAutenticatorCache cache = new ActiveDirectoryAutenticatorCache();

        public AuthenticatorCreator(IDatabaseEnvironment environment)
        {
            this.environment = environment;
        }

        public IAuthenticator CreateAuthenticator()
        {
            return new Authenticator(CreateAdWrapper(), cache, RoleMembers);
        }

        public IAdWrapper CreateAdWrapper()
        {
            return new AdWrapper();
        }

        public IActiveDirectoryAutenticatorCache GetAuthenticatorCache()
        {
            return cache;
        }

        private IEnumerable<string> RoleMembers(string role)
        {
            return environment.Storage.RunQuery<IList<string>>(s => environment.ManagementStorageOperations.ListAllGroups(s)
                .Where(g => g.Role != null && g.Role.Name == role).Select(g => g.Name).ToList());
        }
    }
}
