/*
 * Wraps one directory search result, exposing its properties and directory entry. It builds an
 * ActiveDirectoryEntity for live or deleted members and returns group SIDs and usnChanged through
 * out parameters.
 */
using System.Collections.Generic;
using System.DirectoryServices;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.DirectoryServices
{
    public interface ISearchResultWrapper
    {
        ActiveDirectoryEntity BuildAdMember(ISearchResultWrapper result, bool isGroup,
            out IList<string> groupSids, out long usnChanged);

        ActiveDirectoryEntity BuildDeletedAdMember(ISearchResultWrapper result, bool isGroup, out IList<string> groupSids, out long usnChanged);

        ResultPropertyCollection Properties { get; set; }
        DirectoryEntry GetDirectoryEntry();
    }
}
