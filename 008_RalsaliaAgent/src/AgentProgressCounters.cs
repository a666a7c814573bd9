using System;

using Ralsalia.Agent.Handlers;
using Ralsalia.Net.Client;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Logger;
using Ralsalia.Net;

namespace Ralsalia.Agent
{
    /// <summary>
    /// Calculates and uploads progress information to the server in a periodic manner.
    /// </summary>
    public class AgentProgressCounters : IProgressCounters
    {
        /// <summary>
        /// Milliseconds, so by default the server hears about progress at most once every 30
        /// seconds.
        /// </summary>
        private const int DefaultTimeGranularity = 30000;

        private readonly IPrivateProgressToken token;

        private readonly IRemoteServer server;

        /// <summary>
        /// Specifies the minimum time interval (in milliseconds) between 
        /// consecutive updates to the client server
        /// </summary>
        private readonly int timeGranularity = DefaultTimeGranularity;

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(AgentProgressCounters));

        private DateTime LastSendTime { get; set; }

        private readonly OneTimeCounter callCounter;

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="token">The token to update.</param>
        /// <param name="server">The server to update.</param>
        /// <param name="createTime">The token creation time.</param>
        public AgentProgressCounters(IPrivateProgressToken token, IRemoteServer server, DateTime createTime)
        {
            this.token = token;
            this.server = server;
            // Starting from the creation time means the first send waits a full interval after the
            // token was created, not after the first update.
            this.LastSendTime = createTime;
            this.callCounter = new OneTimeCounter();
        }

        private bool ShouldSendToServer(DateTime now)
        {
            // With the default 30000 ms, an update 29.9 s after the last send is skipped and one
            // at 30 s is sent. A clock that moves backwards gives a negative span, which also
            // skips the send.
            if ((now - this.LastSendTime).TotalMilliseconds < this.timeGranularity)
            {
                return false;
            }
            
            // The send time is recorded only when a send is allowed, so skipped calls never push
            // back the next send.
            this.LastSendTime = now;
            return true;
        }

        /// <summary>
        /// Updates the context's progress counters, sending information to the server if needed.
        /// </summary>
        /// <param name="totalByteDone">Total bytes written to file so far minus what was alredy written to file.</param>
        /// <param name="now">The current time - the function assumes it is called for every change, but doesn't use the exact time.</param>
        public void UpdateContainerCounter(long totalByteDone, DateTime now)
        {
            // A negative count would wrap to a huge unsigned value under the unchecked cast, so
            // callers must pass zero or more.
            token.ByteCount += (ulong)totalByteDone;
            // Each call counts as exactly one file, so the method must be called once per file
            // written.
            ++token.FileCount;

            // Send progress to server, if needed
            if (server != null && ShouldSendToServer(now))
            {
                logger.DebugFormat("UpdateContainerCounter: sending dedup counters to server. Files: {0}/{1}, Bytes: {2}/{3}",
                    token.FileCount, token.TotalFiles, token.ByteCount, token.TotalBytes);
                // The first-time flag is drawn only when a send actually happens, so the first
                // report to reach the server is the one marked first.
                server.UpdateDownloadDedupProgress(token.FileCount, token.TotalFiles, token.ByteCount, token.TotalBytes,
                    callCounter.IsFirstTime());
            }
        }

        /// <summary>
        /// This sends the final totals without waiting for the interval, so counts gathered since
        /// the last periodic send are not lost.
        /// </summary>
        public void ContainerFinalizeCount()
        {
            // Nothing is sent when no bytes were counted, even if files were counted.
            if (server != null && token.ByteCount != 0)
            {
                logger.DebugFormat("ContainerFinalizeCount: sending dedup counters to server. Files: {0}/{1}, Bytes: {2}/{3}",
                    token.FileCount, token.TotalFiles, token.ByteCount, token.TotalBytes);
                server.UpdateDownloadDedupProgress(token.FileCount, token.TotalFiles, token.ByteCount, token.TotalBytes,
                    callCounter.IsFirstTime());
            }
        }
    }
}
