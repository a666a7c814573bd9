using Ralsalia.Net.Handlers;

namespace Ralsalia.Agent
{
    /// <summary>
    /// The agent's own progress record for a transfer: the totals are fixed when it is made, the
    /// counts grow as data arrives, and ActiveHandler is the handler a cancel is sent to.
    /// </summary>
    public class PrivateProgressToken : IPrivateProgressToken
    {
        private readonly ulong totalFiles;
        private readonly ulong totalBytes;

        public PrivateProgressToken(ulong totalFiles, ulong totalBytes)
        {
            this.totalFiles = totalFiles;
            this.totalBytes = totalBytes;
        }

        public ulong ByteCount { get; set; }

        public ulong FileCount { get; set; }

        public ulong TotalBytes
        {
            get { return totalBytes; }
        }

        public ulong TotalFiles
        {
            get { return totalFiles; }
        }

        public IResponseHandler ActiveHandler { get; set; }
    }
}
