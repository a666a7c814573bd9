namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// The application lifecycle governor, as IFileRegistry hands it out.
    /// </summary>
    public interface IApplicationLifecycleGovernor
    {
    }
}
