namespace Ralsalia.Management.ReportCommon
{
    /// <summary>
    /// Stand-in for the reporting server client's CatalogItem; see ReportingService2005.csproj.
    /// </summary>
    public class CatalogItem
    {
    }
}
