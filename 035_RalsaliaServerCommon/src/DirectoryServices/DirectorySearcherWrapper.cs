using System.DirectoryServices;
using System.Linq;

namespace Ralsalia.Server.Common.DirectoryServices
{
    /// <summary>
    /// An LDAP directory searcher, or the listing of the WinNT children of one schema class, which
    /// has no synchronization cookie.
    /// </summary>
    public class DirectorySearcherWrapper : IDirectorySearcherWrapper
    {
        private readonly DirectorySearcher searcher;
        private readonly DirectoryEntry winNtRoot;
        private readonly string schemaClassName;

        public DirectorySearcherWrapper(DirectorySearcher searcher)
        {
            this.searcher = searcher;
        }

        public DirectorySearcherWrapper(DirectoryEntry winNtRoot, string schemaClassName)
        {
            this.winNtRoot = winNtRoot;
            this.schemaClassName = schemaClassName;
        }

        public ISearchResultCollectionWrapper FindAll()
        {
            return searcher != null
                ? new SearchResultCollectionWrapper(searcher.FindAll())
                : new SearchResultCollectionWrapper(winNtRoot.Children.Cast<DirectoryEntry>()
                    .Where(e => e.SchemaClassName == schemaClassName).ToList());
        }

        public byte[] GetDirectorySynchronizationCookie()
        {
            return searcher == null ? null : searcher.DirectorySynchronization.GetDirectorySynchronizationCookie();
        }
    }
}
