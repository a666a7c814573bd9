namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// The relative address of a name in a manifest (IFileSystemName.TryCreateRva).
    /// </summary>
    public class ManifestRva
    {
    }
}
