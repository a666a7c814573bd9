using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

namespace Ralsalia.Server.Common.Management.Server.Server.Security.Authentication
{
    /// <summary>
    /// Decides whether a Windows user is in one of the server's roles. A role's members are the
    /// users and groups named "DOMAIN\name" that were added to it; a user is in the role when it is
    /// one of them or a member of one of those groups (a local group through the user's local
    /// groups). Answers are cached per role and user.
    /// </summary>
    public class Authenticator : IAuthenticator
    {
        private readonly IAdWrapper adWrapper;
        private readonly IActiveDirectoryAutenticatorCache cache;
        private readonly Func<string, IEnumerable<string>> roleMembers;

        public Authenticator(IAdWrapper adWrapper, IActiveDirectoryAutenticatorCache cache, Func<string, IEnumerable<string>> roleMembers)
        {
            this.adWrapper = adWrapper;
            this.cache = cache;
            this.roleMembers = roleMembers;
        }

        public bool IsInRole(string role, string sid, string domain)
        {
            var cached = cache.GetCachedResult(role, sid);
            if (cached.HasValue)
            {
                return cached.Value;
            }

            var user = adWrapper.GetUserPrincipal(domain, sid);
            var result = user != null && IsInRole(role, user);
            cache.StoreCachedResult(role, sid, result);
            return result;
        }

        public bool IsInRoles(string domain, string sid, List<string> roles)
        {
            return roles.Any(x => IsInRole(x, sid, domain));
        }

        public bool IsInRoles(IUserPrincipal user, List<string> roles)
        {
            return roles.Any(role =>
            {
                var cached = cache.GetCachedResult(role, user.Sid);
                if (cached.HasValue)
                {
                    return cached.Value;
                }
                var result = IsInRole(role, user);
                cache.StoreCachedResult(role, user.Sid, result);
                return result;
            });
        }

        public string GetWinIdentityUser(ServiceSecurityContext context)
        {
            return context.WindowsIdentity.Name;
        }

        public string GetWinIdentityName(ServiceSecurityContext context)
        {
            var name = GetWinIdentityUser(context);
            return name.Substring(name.IndexOf('\\') + 1);
        }

        public string GetWinIdentityDomain(ServiceSecurityContext context)
        {
            var name = GetWinIdentityUser(context);
            var separator = name.IndexOf('\\');
            return separator < 0 ? string.Empty : name.Substring(0, separator);
        }

        public bool IsMemberOf(string sid, string domain, string groupName)
        {
            var user = adWrapper.GetUserPrincipal(domain, sid);
            return user != null && IsMember(user, domain, groupName);
        }

        private bool IsInRole(string role, IUserPrincipal user)
        {
            return roleMembers(role).Any(x => IsMember(user, null, x));
        }

        /// <summary>
        /// member is "DOMAIN\name"; without a domain part, the user's own domain is meant.
        /// </summary>
        private bool IsMember(IUserPrincipal user, string userDomain, string member)
        {
            var separator = member.IndexOf('\\');
            var domain = separator < 0 ? userDomain : member.Substring(0, separator);
            var name = member.Substring(separator + 1);

            if (string.Equals(name, user.SamName, StringComparison.OrdinalIgnoreCase) &&
                (domain == null || user.DistinguishedName == null || user.IsLocal ||
                 user.DistinguishedName.IndexOf("DC=" + domain, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                return true;
            }

            var group = adWrapper.GetGroupPrincipal(domain, name);
            if (group == null)
            {
                return false;
            }
            if (group.IsLocal)
            {
                return user.GetLocalGroups().Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase) || string.Equals(x, member, StringComparison.OrdinalIgnoreCase));
            }
            return user.IsMemberOf(group) || group.IsLdapSimpleMember(user);
        }
    }
}
