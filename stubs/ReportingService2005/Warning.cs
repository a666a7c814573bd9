namespace Ralsalia.Management.ReportCommon
{
    /// <summary>
    /// Stand-in for the reporting server client's Warning; see ReportingService2005.csproj.
    /// </summary>
    public class Warning
    {
    }
}
