using Microsoft.Search.Interop;
using Ralsalia.Common.Logger;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Has Windows Search rebuild its system index (after a restore changed the files under it).
    /// </summary>
    public static class WindowsSearchIndexRebuilder
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(WindowsSearchIndexRebuilder));
        private const string SystemIndex = "SystemIndex";

        public static void RebuildIndex()
        {
            logger.InfoFormat("Rebuilding the Windows Search index {0}", SystemIndex);
            new CSearchManagerClass().GetCatalog(SystemIndex).Reindex();
        }
    }
}
