using Ralsalia.Common.Manifest;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Streaming priority from the Windows prefetch statistics. The statistics hold no entries in
    /// this source (see WindowsPrefetchProphet), so no file gets priority from them.
    /// </summary>
    public class WindowsPrefetchStreamingConductor : IStreamingConductor
    {
        public uint GetFilePriority(FileEntry fileEntry)
        {
            return 0;
        }
    }
}
