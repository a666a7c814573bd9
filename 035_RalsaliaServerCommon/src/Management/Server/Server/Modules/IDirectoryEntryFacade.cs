/*
 * Contract that reports whether an entry exists for a given LDAP string.
 */
using System.DirectoryServices;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    public interface IDirectoryEntryFacade
    {
        bool IsExists(string ldapString);
    }
}
