using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Management.Server.Server.Security.Authentication;

namespace Ralsalia.Server.Common.Management.Server.Server.Security
{
    /// <summary>
    /// The principals of the admin API's callers, one per SID. The role names a service operation
    /// demands are permission names: a caller holds one when a role that grants it counts the
    /// caller among its members, and every caller holds Everyone.
    /// </summary>
    public class PrincipalsCache
    {
        private readonly IAuthenticator authenticator;
        private readonly IPermissionsStore permissionsStore;
        private readonly IAdWrapper adWrapper;
        private readonly IDictionary<string, IPrincipal> principals = new Dictionary<string, IPrincipal>();

        public PrincipalsCache(IAuthenticator authenticator, IPermissionsStore permissionsStore, IAdWrapper adWrapper)
        {
            this.authenticator = authenticator;
            this.permissionsStore = permissionsStore;
            this.adWrapper = adWrapper;
        }

        public IPrincipal GetPrincipal(WindowsIdentity identity)
        {
            var sid = identity.User == null ? identity.Name : identity.User.Value;
            lock (principals)
            {
                IPrincipal principal;
                if (!principals.TryGetValue(sid, out principal))
                {
                    principal = new PermissionPrincipal(this, identity, sid, DomainOf(identity.Name));
                    principals[sid] = principal;
                }
                return principal;
            }
        }

        public void Clear()
        {
            lock (principals)
            {
                principals.Clear();
            }
        }

        private bool HasPermission(string sid, string domain, string permission)
        {
            if (permission == RalsaliaPermissions.Everyone)
            {
                return true;
            }

            var roles = permissionsStore.GetRolesByPermission(permission).Select(x => x.Name).ToList();
            if (roles.Count == 0)
            {
                return false;
            }

            var user = adWrapper.GetUserPrincipal(domain, sid);
            return user == null ? authenticator.IsInRoles(domain, sid, roles) : authenticator.IsInRoles(user, roles);
        }

        /// <summary>
        /// "DOMAIN\user" gives DOMAIN; a name without a domain gives an empty string.
        /// </summary>
        private static string DomainOf(string name)
        {
            var separator = name.IndexOf('\\');
            return separator < 0 ? string.Empty : name.Substring(0, separator);
        }

        private class PermissionPrincipal : IPrincipal
        {
            private readonly PrincipalsCache cache;
            private readonly string sid;
            private readonly string domain;

            public PermissionPrincipal(PrincipalsCache cache, IIdentity identity, string sid, string domain)
            {
                this.cache = cache;
                this.sid = sid;
                this.domain = domain;
                Identity = identity;
            }

            public IIdentity Identity { get; private set; }

            public bool IsInRole(string role)
            {
                return cache.HasPermission(sid, domain, role);
            }
        }
    }
}
