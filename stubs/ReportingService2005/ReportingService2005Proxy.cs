namespace Ralsalia.Management.ReportCommon
{
    /// <summary>
    /// Stand-in for the reporting server client's ReportingService2005Proxy; see ReportingService2005.csproj.
    /// </summary>
    public class ReportingService2005Proxy
    {
    }
}
