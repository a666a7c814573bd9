namespace Ralsalia.Management.ReportCommon
{
    /// <summary>
    /// Stand-in for the reporting server client's catalog item type; see ReportingService2005.csproj.
    /// The members are the item types the reporting server names in its catalog.
    /// </summary>
    public enum ItemTypeEnum
    {
        Unknown,
        Folder,
        Report,
        Resource,
        LinkedReport,
        DataSource,
        Model
    }
}
