namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// The metadata of a manifest file node.
    /// </summary>
    public class ManifestMetadata
    {
    }
}
