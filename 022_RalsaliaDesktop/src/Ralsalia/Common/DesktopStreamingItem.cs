namespace Ralsalia.Common
{
    /// <summary>
    /// One file that a process waits for while it streams: the file, the requesting process, the
    /// bytes done out of the total, and whether the process is blocked on it.
    /// </summary>
    [System.Serializable]
    public class DesktopStreamingItem
    {
        public string path;
        public string requestorPath;
        public uint requestorPid;
        public ulong currentBytes;
        public ulong totalBytes;
        public bool isBlocked;

        public DesktopStreamingItem(string path, string requestorPath, uint requestorPid, ulong currentBytes, ulong totalBytes, bool isBlocked)
        {
            this.path = path;
            this.requestorPath = requestorPath;
            this.requestorPid = requestorPid;
            this.currentBytes = currentBytes;
            this.totalBytes = totalBytes;
            this.isBlocked = isBlocked;
        }
    }
}
