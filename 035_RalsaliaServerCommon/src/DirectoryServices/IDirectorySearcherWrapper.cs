/*
 * Wraps a directory search, giving its results and a synchronization cookie as bytes.
 */
using System.DirectoryServices;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.DirectoryServices
{
    public interface IDirectorySearcherWrapper
    {
        ISearchResultCollectionWrapper FindAll();
        byte[] GetDirectorySynchronizationCookie();
    }
}
