namespace Ralsalia.Management.ReportCommon
{
    /// <summary>
    /// Stand-in for the reporting server client's catalog item type; see ReportingService2005.csproj.
    /// </summary>
    public enum ItemTypeEnum
    {
    }
}
