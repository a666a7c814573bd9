namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// The seed disk service, as IFileRegistry hands it out.
    /// </summary>
    public interface ISeedDiskService
    {
    }
}
