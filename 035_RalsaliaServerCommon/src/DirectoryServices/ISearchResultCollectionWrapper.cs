/*
 * Exposes a search result collection, its result count and access to each wrapped result by index.
 */
using System.DirectoryServices;

namespace Ralsalia.Server.Common.DirectoryServices
{
    public interface ISearchResultCollectionWrapper
    {
        SearchResultCollection SearchResultCollection { get; }
        int ResultsCount { get; }
        ISearchResultWrapper GetSearchResult(int index);
    }
}
