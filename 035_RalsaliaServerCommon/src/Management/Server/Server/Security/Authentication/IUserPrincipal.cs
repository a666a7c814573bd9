/*
 * A directory user with distinguished, SAM and SID names, a local flag, its local groups and a
 * membership test against a group.
 */
using System.Collections.Generic;
namespace Ralsalia.Server.Common.Management.Server.Server.Security.Authentication
{
    public interface IUserPrincipal
    {
        IEnumerable<string> GetLocalGroups();
        bool IsMemberOf(IGroupPrincipal group);
        string DistinguishedName { get; }
        string SamName { get; }
        string Sid { get; }
        bool IsLocal { get; }
    }            
}
