namespace Ralsalia.Management.ReportCommon
{
    /// <summary>
    /// Stand-in for the reporting server client's Property; see ReportingService2005.csproj.
    /// </summary>
    public class Property
    {
    }
}
