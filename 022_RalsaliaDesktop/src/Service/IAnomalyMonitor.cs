namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// The anomaly monitor of the service, as IFileRegistry hands it out.
    /// </summary>
    public interface IAnomalyMonitor
    {
    }
}
