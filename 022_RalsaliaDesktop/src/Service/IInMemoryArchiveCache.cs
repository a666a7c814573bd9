namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// The in-memory archive cache, as IFileRegistry hands it out.
    /// </summary>
    public interface IInMemoryArchiveCache
    {
    }
}
