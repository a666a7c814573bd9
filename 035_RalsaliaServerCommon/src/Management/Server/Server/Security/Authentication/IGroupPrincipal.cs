/*
 * A directory group with a distinguished name, a local flag and an LDAP-simple membership test for
 * a user.
 */
namespace Ralsalia.Server.Common.Management.Server.Server.Security.Authentication
{
    public interface IGroupPrincipal
    {
        bool IsLdapSimpleMember(IUserPrincipal user);
        string DistinguishedName { get; }
        bool IsLocal { get; }
    }
}
