namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// A manifest node and its type, as IMyManifestNodeIterator yields them.
    /// </summary>
    public class NodeAndType
    {
    }
}
