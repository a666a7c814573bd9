namespace Ralsalia.Common.SerializedObjects
{
    /// <summary>
    /// The Windows prefetch statistics collected on the desktop (windowsPrefetchStats.xml).
    /// </summary>
    public class WindowsPrefetchStats
    {
    }
}
