using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;

namespace Ralsalia.Server.Common.Management.Server.Server.Security.Authentication
{
    /// <summary>
    /// Reaches users and groups through Windows account management: the domain's directory, or the
    /// server machine's accounts when no domain (or the machine's own name) is given.
    /// </summary>
    public class AdWrapper : IAdWrapper
    {
        public IEnumerable<string> GetLocalGroups(string path)
        {
            using (var context = new PrincipalContext(ContextType.Machine, string.IsNullOrEmpty(path) ? null : path))
            using (var searcher = new PrincipalSearcher(new GroupPrincipal(context)))
            {
                return searcher.FindAll().Select(x => x.Name).ToList();
            }
        }

        public IUserPrincipal GetUserPrincipal(string domain, string sid)
        {
            var context = Context(domain);
            var user = UserPrincipal.FindByIdentity(context, IdentityType.Sid, sid);
            return user == null ? null : new AdUserPrincipal(user, context.ContextType == ContextType.Machine);
        }

        public IGroupPrincipal GetGroupPrincipal(string domain, string groupName)
        {
            var context = Context(domain);
            var group = GroupPrincipal.FindByIdentity(context, IdentityType.SamAccountName, groupName);
            return group == null ? null : new AdGroupPrincipal(group, context.ContextType == ContextType.Machine);
        }

        private static PrincipalContext Context(string domain)
        {
            return string.IsNullOrEmpty(domain) || string.Equals(domain, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                       ? new PrincipalContext(ContextType.Machine)
                       : new PrincipalContext(ContextType.Domain, domain);
        }

        private class AdUserPrincipal : IUserPrincipal
        {
            private readonly UserPrincipal user;

            public AdUserPrincipal(UserPrincipal user, bool isLocal)
            {
                this.user = user;
                IsLocal = isLocal;
            }

            public IEnumerable<string> GetLocalGroups()
            {
                using (var machine = new PrincipalContext(ContextType.Machine))
                {
                    return user.GetGroups(machine).Select(x => x.Name).ToList();
                }
            }

            public bool IsMemberOf(IGroupPrincipal group)
            {
                var adGroup = group as AdGroupPrincipal;
                return adGroup != null && user.IsMemberOf(adGroup.Group);
            }

            public string DistinguishedName
            {
                get { return user.DistinguishedName; }
            }

            public string SamName
            {
                get { return user.SamAccountName; }
            }

            public string Sid
            {
                get { return user.Sid.Value; }
            }

            public bool IsLocal { get; private set; }
        }

        private class AdGroupPrincipal : IGroupPrincipal
        {
            public AdGroupPrincipal(GroupPrincipal group, bool isLocal)
            {
                Group = group;
                IsLocal = isLocal;
            }

            public GroupPrincipal Group { get; private set; }

            public bool IsLdapSimpleMember(IUserPrincipal user)
            {
                return Group.Members.Any(x => x.Sid != null && x.Sid.Value == user.Sid);
            }

            public string DistinguishedName
            {
                get { return Group.DistinguishedName; }
            }

            public bool IsLocal { get; private set; }
        }
    }
}
