namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// The file system change listener, as IFileRegistry hands it out.
    /// </summary>
    public interface IFileSystemChangedListener
    {
    }
}
