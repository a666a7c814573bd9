namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// The worker threads of the service, as IFileRegistry hands them out.
    /// </summary>
    public interface IWorkerThreadContainer
    {
    }
}
