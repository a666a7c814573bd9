/*
 * Declares checks of whether a user, given by SID and domain or as a principal, is in a role, in
 * listed roles or a member of a group. It also reads the Windows identity's user, name and domain
 * from a WCF security context.
 */
using System.Collections.Generic;
using System.ServiceModel;
namespace Ralsalia.Server.Common.Management.Server.Server.Security.Authentication
{
    public interface IAuthenticator
    {
        bool IsInRole(string role, string sid, string domain);
        bool IsInRoles(string domain, string sid, List<string> roles);
        bool IsInRoles(IUserPrincipal user, List<string> roles);
        string GetWinIdentityUser(ServiceSecurityContext context);
        string GetWinIdentityName(ServiceSecurityContext context);
        string GetWinIdentityDomain(ServiceSecurityContext context);
        bool IsMemberOf(string sid, string domain, string groupName);
    }
}
