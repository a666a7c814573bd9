using System.Collections.Generic;
using System.DirectoryServices;

namespace Ralsalia.Server.Common.DirectoryServices
{
    /// <summary>
    /// The results of an LDAP search, or the entries of a WinNT listing.
    /// </summary>
    public class SearchResultCollectionWrapper : ISearchResultCollectionWrapper
    {
        private readonly SearchResultCollection results;
        private readonly IList<DirectoryEntry> entries;

        public SearchResultCollectionWrapper(SearchResultCollection results)
        {
            this.results = results;
        }

        public SearchResultCollectionWrapper(IList<DirectoryEntry> entries)
        {
            this.entries = entries;
        }

        public SearchResultCollection SearchResultCollection
        {
            get { return results; }
        }

        public int ResultsCount
        {
            get { return results != null ? results.Count : entries.Count; }
        }

        public ISearchResultWrapper GetSearchResult(int index)
        {
            return results != null ? new SearchResultWrapper(results[index]) : new SearchResultWrapper(entries[index]);
        }
    }
}
