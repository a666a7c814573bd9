namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// The manifest repositories of the service, as IFileRegistry hands them out.
    /// </summary>
    public interface IManifestRepositoryContainer
    {
    }
}
