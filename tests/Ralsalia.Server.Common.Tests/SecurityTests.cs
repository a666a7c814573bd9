using System.Collections.Generic;
using System.Linq;
using Ralsalia.Server.Common.Management.Server.Server.Security.Authentication;
using Xunit;

namespace Ralsalia.Server.Common.Tests
{
    public class SecurityTests
    {
        private class User : IUserPrincipal
        {
            public IEnumerable<string> GetLocalGroups() { return new[] { "Operators" }; }
            public bool IsMemberOf(IGroupPrincipal group) { return false; }
            public string DistinguishedName { get { return "CN=ann,DC=CORP"; } }
            public string SamName { get { return "ann"; } }
            public string Sid { get { return "S-1-5-21-7"; } }
            public bool IsLocal { get { return false; } }
        }

        private class Group : IGroupPrincipal
        {
            public bool Local;
            public bool IsLdapSimpleMember(IUserPrincipal user) { return user.Sid == "S-1-5-21-7"; }
            public string DistinguishedName { get { return "CN=group"; } }
            public bool IsLocal { get { return Local; } }
        }

        private class Directory : IAdWrapper
        {
            public IEnumerable<string> GetLocalGroups(string path) { return new string[0]; }
            public IUserPrincipal GetUserPrincipal(string domain, string sid) { return sid == "S-1-5-21-7" ? new User() : null; }
            public IGroupPrincipal GetGroupPrincipal(string domain, string groupName)
            {
                return groupName == "Readers" ? new Group() : groupName == "Operators" ? new Group { Local = true } : null;
            }
        }

        [Fact]
        public void UserIsInARoleThroughItsGroupsAndItsOwnNameUntilTheRoleChanges()
        {
            var members = new Dictionary<string, List<string>>
            {
                { "Reporters", new List<string> { @"CORP\Readers" } },
                { "Admins", new List<string> { @"CORP\bob" } },
                { "Local", new List<string> { "Operators" } }
            };
            var cache = new ActiveDirectoryAutenticatorCache();
            var authenticator = new Authenticator(new Directory(), cache, role => members[role]);

            Assert.True(authenticator.IsInRole("Reporters", "S-1-5-21-7", "CORP"));
            Assert.True(authenticator.IsInRole("Local", "S-1-5-21-7", "CORP"));
            Assert.False(authenticator.IsInRole("Admins", "S-1-5-21-7", "CORP"));
            Assert.False(authenticator.IsInRole("Reporters", "S-1-5-21-8", "CORP"));

            members["Admins"].Add(@"CORP\ann");
            Assert.False(authenticator.IsInRole("Admins", "S-1-5-21-7", "CORP"));
            cache.ClearByRole("Admins");
            Assert.True(authenticator.IsInRoles("CORP", "S-1-5-21-7", new List<string> { "Admins" }));
        }
    }
}
