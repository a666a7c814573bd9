// Stand-in for Microsoft.Search.Interop.CSearchManagerClass (Windows Search COM interop, Windows
// only): hands out the catalogs by name.
namespace Microsoft.Search.Interop
{
    public class CSearchManagerClass
    {
        public CSearchCatalogManagerClass GetCatalog(string catalogName)
        {
            return new CSearchCatalogManagerClass(catalogName);
        }
    }
}
