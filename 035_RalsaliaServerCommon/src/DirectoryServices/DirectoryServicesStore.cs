using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.DirectoryServices
{
    /// <summary>
    /// Creates the searchers of the directory synchronization: change-tracking LDAP searches of a
    /// domain, and the listing of a machine's local users or groups through the WinNT provider.
    /// </summary>
    public class DirectoryServicesStore : IDirectoryServicesStore
    {
        /// <summary>
        /// A search that returns what changed since the cookie (everything where the cookie is
        /// null), deleted objects included where tombstone is set.
        /// </summary>
        public IDirectorySearcherWrapper GetNewActiveDirecorySearcher(DirectoryEntry root, string queryFilter, byte[] groupCookie,
            IEnumerable<string> propertiesToLoad, bool tombstone = true)
        {
            var searcher = new DirectorySearcher(root)
            {
                Filter = queryFilter,
                SizeLimit = int.MaxValue,
                Tombstone = tombstone,
                DirectorySynchronization = new DirectorySynchronization(DirectorySynchronizationOptions.ObjectSecurity, groupCookie)
            };
            searcher.PropertiesToLoad.AddRange(propertiesToLoad.ToArray());
            return new DirectorySearcherWrapper(searcher);
        }

        /// <summary>
        /// The WinNT provider cannot search: the query filter names the schema class ("User" or
        /// "Group") of the children of the machine entry to list.
        /// </summary>
        public IDirectorySearcherWrapper GetWinNtSearcher(IServerCommonEnvironment serverCommonEnvironment, DirectoryEntry root, string queryFilter)
        {
            return new DirectorySearcherWrapper(root, queryFilter);
        }
    }
}
