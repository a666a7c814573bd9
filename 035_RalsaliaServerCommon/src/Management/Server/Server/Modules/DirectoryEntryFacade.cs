using System.DirectoryServices;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    /// <summary>
    /// Asks the directory whether an LDAP path names an existing entry.
    /// </summary>
    public class DirectoryEntryFacade : IDirectoryEntryFacade
    {
        public bool IsExists(string ldapString)
        {
            return DirectoryEntry.Exists(ldapString);
        }
    }
}
