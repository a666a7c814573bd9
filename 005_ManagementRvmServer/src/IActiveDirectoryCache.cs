/*
 * Declares two operations that each take a newer and an older list of Active Directory entities
 * and return a resulting list.
 */
using System.Collections.Generic;
using Ralsalia.Management.Common;

namespace Management.RvmServer
{
    public interface IActiveDirectoryCache
    {
        IList<ActiveDirectoryEntity> GetNotExistGroups(IList<ActiveDirectoryEntity> newGroups, IList<ActiveDirectoryEntity> oldGroups);

        IList<ActiveDirectoryEntity> GetMissingGroups(IList<ActiveDirectoryEntity> newGroups, IList<ActiveDirectoryEntity> oldGroups);
    }
}
