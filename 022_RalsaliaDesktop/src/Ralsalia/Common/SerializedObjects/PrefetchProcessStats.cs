namespace Ralsalia.Common.SerializedObjects
{
    /// <summary>
    /// The statistics parsed from one Windows prefetch file.
    /// </summary>
    public class PrefetchProcessStats
    {
    }
}
