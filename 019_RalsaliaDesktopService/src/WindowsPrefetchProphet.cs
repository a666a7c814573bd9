using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Collects the Windows prefetch statistics sent with the desktop's data. WindowsPrefetchStats
    /// holds no fields in this source, so the collection is empty.
    /// </summary>
    public static class WindowsPrefetchProphet
    {
        public static WindowsPrefetchStats Collect()
        {
            return new WindowsPrefetchStats();
        }
    }
}
