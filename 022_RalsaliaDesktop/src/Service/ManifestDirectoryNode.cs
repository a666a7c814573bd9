namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// A child directory of a manifest directory node.
    /// </summary>
    public class ManifestDirectoryNode
    {
    }
}
