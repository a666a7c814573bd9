/*
 * Creates directory searchers: an Active Directory one from a root, a filter, a cookie, the
 * properties to load and a tombstone flag that defaults to true, and a WinNT one built from the
 * server environment.
 */
using System.Collections.Generic;
using System.DirectoryServices;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.DirectoryServices
{
    public interface IDirectoryServicesStore
    {
        IDirectorySearcherWrapper GetNewActiveDirecorySearcher(
            DirectoryEntry root, string queryFilter, byte[] groupCookie,
            IEnumerable<string> propertiesToLoad, bool tombstone = true);

        IDirectorySearcherWrapper GetWinNtSearcher(IServerCommonEnvironment serverCommonEnvironment,
            DirectoryEntry root, string queryFilter);
    }
}
