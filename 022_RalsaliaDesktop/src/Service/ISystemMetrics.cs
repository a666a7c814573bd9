namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// The system metrics source, as IFileRegistry hands it out.
    /// </summary>
    public interface ISystemMetrics
    {
    }
}
