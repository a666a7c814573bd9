using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Reads the statistics of one Windows prefetch file. PrefetchProcessStats holds no fields in
    /// this source, so nothing is read from the file.
    /// </summary>
    public static class WindowsPrefetchParser
    {
        public static PrefetchProcessStats Parse(string vssPath)
        {
            return new PrefetchProcessStats();
        }
    }
}
