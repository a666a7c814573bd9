namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Logs the service's execution threads, as IFileRegistry hands it out.
    /// </summary>
    public class ExecutionThreadsLogger
    {
    }
}
