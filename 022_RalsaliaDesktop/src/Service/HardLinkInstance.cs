namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// One hard link of a manifest file node.
    /// </summary>
    public class HardLinkInstance
    {
    }
}
