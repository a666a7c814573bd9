/*
 * Wraps another file downloader and turns requests away while that downloader is inactive or while
 * a suspend cooldown is running. A completed download whose result carries the Suspended code
 * records the current time, starting a cooldown that lasts suspendTeminationDelay. Any other
 * result, or an agent wakeup, clears the cooldown. IsActive also reports false during the
 * cooldown.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.Time;

namespace Ralsalia.Agent.BranchCasting
{
    /// <summary>
    ///  A decorator that will block bi requests from executing if the agent is not active and will enforce a
    /// cool down period on the agent if the it will went to sleep during an ongoing request. 
    /// </summary>
    public class InactiveAgentDownloadBlocker:IBranchReflectorFileDownloader
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof (InactiveAgentDownloadBlocker));

        private readonly IBranchReflectorFileDownloader decorated;
        private readonly ITimeService timeService;
        private readonly TimeSpan suspendTeminationDelay;
        private IAgent agent;

        /// <summary>
        /// MinValue means no cooldown: MinValue plus the delay lies far in the past, so
        /// IsInSuspendCooldown returns false.
        /// </summary>
        private DateTime startSuspendTime=DateTime.MinValue;

        public InactiveAgentDownloadBlocker(IBranchReflectorFileDownloader decorated, ITimeService timeService, TimeSpan suspendTeminationDelay)
        {
            this.decorated = decorated;
            this.timeService = timeService;
            this.suspendTeminationDelay = suspendTeminationDelay;
        }

        public void Init(IAgent anAgent)
        {
            decorated.Init(anAgent);
            agent = anAgent;
            // A wakeup from the agent ends any cooldown at once.
            agent.WakeupCall += (sender, e) => startSuspendTime = DateTime.MinValue;
        }

        public bool IsActive
        {
            get
            {
               return decorated.IsActive && !IsInSuspendCooldown();
            }
        }

        public void DownloadFiles(ImageInfo imageInfo, long contextDeviceId, System.Collections.Generic.IList<Signature> filesNotInCache, Action<ServerError> callback)
        {
            logger.InfoFormat("Got download request for {0}", imageInfo);
            // Inactivity is checked before the cooldown, so a downloader that is both inactive and
            // cooling down gets NetworkError.
            if (!decorated.IsActive)
            {
                logger.InfoFormat("File downloader is not active, request denied", imageInfo);
                callback(ServerError.NetworkError);
                return;
            }
            
            if (IsInSuspendCooldown())
            {
                logger.InfoFormat("File downloader cooling down, request denied", imageInfo);
                // use an opaque cvd suspension error
                callback(new CvdSuspendedError(true));
                return;
            }
            decorated.DownloadFiles(imageInfo, contextDeviceId, filesNotInCache, result =>
                                                                                     {
                                                                                         logger.InfoFormat("Download BI request for {0} is completed with server status {1}", imageInfo, result);
                                                                                         var isSuspedError = result.ErrorCode == ServerError.Code.Suspended;
                                                                                         // Every completed download resets the cooldown: a
                                                                                         // Suspended result starts it from now, and anything
                                                                                         // else clears it.
                                                                                         startSuspendTime = isSuspedError ? timeService.Now : DateTime.MinValue;
                                                                                         callback(result);
                                                                                     });
        }

        public void AbortDownload()
        {
            decorated.AbortDownload();
        }

        private bool IsInSuspendCooldown()
        {
            // Example: with a 10 minute delay and a Suspended result at 12:00, requests are denied
            // until 12:10, when Now is no longer earlier than the end time.
            return timeService.Now < startSuspendTime + suspendTeminationDelay;
        }
    }
}
