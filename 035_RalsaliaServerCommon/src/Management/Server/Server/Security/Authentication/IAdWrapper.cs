/*
 * Declares Active Directory lookups: the local groups for a path, a user by domain and SID, and a
 * group by domain and name.
 */
using System.Collections.Generic;
namespace Ralsalia.Server.Common.Management.Server.Server.Security.Authentication
{
    public interface IAdWrapper
    {
        IEnumerable<string> GetLocalGroups(string path);
        IUserPrincipal GetUserPrincipal(string domain, string sid);
        IGroupPrincipal GetGroupPrincipal(string domain, string groupName);
    }
}
