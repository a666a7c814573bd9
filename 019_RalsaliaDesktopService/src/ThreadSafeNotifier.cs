/*
 * Wraps the notifier taken from T.Self.GetNotifier and forwards each call to it under one shared
 * lock. Exceptions from the wrapped notifier are caught and logged instead of propagating. Methods
 * with a result return a fallback on failure: false for announcements, UserData.Empty, a null
 * profile, and 0 for the input tick count. UnsafeAnnounceReboot is the exception: it skips the
 * lock and runs through UnsafeRunTillQuit with an infinite timeout. GetUserProfile and
 * UnsafeAnnounceReboot are overridden by the WinPE subclass.
 */
using System;
using System.Runtime.CompilerServices;
using Ralsalia.Agent;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Notification;
using Synchronizer = Ralsalia.Desktop.Common.Synchronizer;

namespace Ralsalia.Desktop.Service
{
    public class ThreadSafeNotifier : INotifier
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof (ThreadSafeNotifier));
        /// <summary>
        /// Counts the errors passed to LogError from every method, not per method, and so throttles
        /// their log level.
        /// </summary>
        private long logCounter;
        /// <summary>
        /// Taken once when the instance is constructed; every forwarded call goes to this same
        /// object.
        /// </summary>
        private INotifier protectedNotifier = T.Self.GetNotifier();
        /// <summary>
        /// Shared by all the locked members, so a long call in one of them holds up the others.
        /// </summary>
        private object theLock = new object();

        public void SetStatus(DesktopServiceStatus desktopStatus)
        {
            // The catch sits inside the using block, so the error logging also runs while the
            // Synchronizer on theLock is in scope.
            using (new Synchronizer(theLock))
            {
                try
                {
                    protectedNotifier.SetStatus(desktopStatus);
                }
                catch (Exception e)
                {
                    LogError("SetStatus", e);
                }
            }
        }

        public void SetStreamingStatus(DesktopStreamingStatus desktopStreamingStatus)
        {
            using (new Synchronizer(theLock))
            {
                try
                {
                    protectedNotifier.SetStreamingStatus(desktopStreamingStatus);
                }
                catch (Exception e)
                {
                    LogError("SetStreamingStatus", e);
                }
            }
        }

        public void AnnounceStreaming(string filename, string requestorPath, StreamingAnnounceType announceType)
        {
            using (new Synchronizer(theLock))
            {
                try
                {
                    protectedNotifier.AnnounceStreaming(filename, requestorPath, announceType);
                }
                catch (Exception e)
                {
                    LogError(string.Format("AnounceStreaming({0}) ", announceType), e);
                }
            }
        }

        public void HideStreamingAnnouncement(string filename)
        {
            using (new Synchronizer(theLock))
            {
                try
                {
                    protectedNotifier.HideStreamingAnnouncement(filename);
                }
                catch (Exception e)
                {
                    LogError(string.Format("HideStreamingAnnouncement({0}) ", filename), e);
                }
            }
        }

        public void CancelRebootAnnouncement()
        {
            using (new Synchronizer(theLock))
            {
                try
                {
                    protectedNotifier.CancelRebootAnnouncement();
                }
                catch (Exception e)
                {
                    LogError(string.Format("CancelRebootAnnouncement"), e);
                }
            }
        }

        public bool Announce(Announcement announcement, string details)
        {
            using (new Synchronizer(theLock))
            {
                try
                {
                    // A failure here is logged only at verbose level and bypasses the error
                    // counter. False is then returned, the same as a declined announcement.
                    return protectedNotifier.Announce(announcement, details);
                }
                catch (Exception)
                {
                    logger.VerboseFormat(
                        "Announce {0}, Details {1}, failed to announce (probably no notifier is available)",
                        announcement, details);
                    return false;
                }
            }
        }

        public bool AnnounceNotEnoughDiskSpace(string driveLetter, ulong requiredSize,
                                               DiskSpaceIssueType diskSpaceIssueType)
        {
            using (new Synchronizer(theLock))
            {
                try
                {
                    // A failed call reports false to the caller.
                    return protectedNotifier.AnnounceNotEnoughDiskSpace(driveLetter, requiredSize, diskSpaceIssueType);
                }
                catch (Exception e)
                {
                    LogError("AnnounceNotEnoughDiskSpace", e);
                    return false;
                }
            }
        }

        public virtual void UnsafeAnnounceReboot(RebootRequestType requestType, bool timeoutEnabled, out bool cancelled)
        {
            var wasCancelled = false;
            // Runs without theLock and with no timeout. The result goes into a local because an
            // anonymous method cannot assign the out parameter directly.
            T.Self.UnsafeRunTillQuit(delegate { protectedNotifier.UnsafeAnnounceReboot(requestType, timeoutEnabled, out wasCancelled); },
                              Constants.InfiniteTimeout);
            // If the wrapped call never sets its out value, the initial false is reported.
            cancelled = wasCancelled;
        }

        public virtual UserData GetUserData()
        {
            using (new Synchronizer(theLock))
            {
                try
                {
                    return protectedNotifier.GetUserData();
                }
                catch (Exception e)
                {
                    LogError("GetUserData", e);
                    // UserData.Empty is returned on failure.
                    return UserData.Empty;
                }
            }
        }

        public virtual UserProfile GetUserProfile()
        {
            using (new Synchronizer(theLock))
            {
                try
                {
                    return protectedNotifier.GetUserProfile();
                }
                catch (Exception e)
                {
                    // Profile failures bypass the counter and always log at trace level. Null is
                    // then returned, so callers must handle a missing profile.
                    LogErrorAlways("GetUserProfile", e);
                    return null;
                }
            }
        }

        public virtual int GetLastInputTickCount()
        {
            using (new Synchronizer(theLock))
            {
                try
                {
                    return protectedNotifier.GetLastInputTickCount();
                }
                catch (Exception e)
                {
                    LogError("GetLastInputTickCount", e);
                }

                // Reached only after a caught exception, because a successful call returns from
                // inside the try.
                return 0;
            }
        }

        public void OnActivateSuccess()
        {
            using (new Synchronizer(theLock))
            {
                try
                {
                    protectedNotifier.OnActivateSuccess();
                }
                catch (Exception e)
                {
                    LogError("OnActivateSuccess", e);
                }
            }
        }

        public void OnActivateFailure(ServerError error)
        {
            using (new Synchronizer(theLock))
            {
                try
                {
                    protectedNotifier.OnActivateFailure(error);
                }
                catch (Exception e)
                {
                    LogError("OnActivateFailure", e);
                }
            }
        }

        public void RequestWebAccessActivation(string message)
        {
            using (new Synchronizer(theLock))
            {
                try
                {
                    protectedNotifier.RequestWebAccessActivation(message);
                }
                catch (Exception e)
                {
                    LogError("RequestWebAccessActivation", e);
                }
            }
        }

        public void RefreshExplorer()
        {
            using (new Synchronizer(theLock))
            {
                try
                {
                    protectedNotifier.RefreshExplorer();
                }
                catch (Exception e)
                {
                    LogError("RefreshExplorer", e);
                }
            }
        }


        /// <summary>
        /// Every LogError call in this class is made from inside a locked block, so logCounter is
        /// only read and incremented under theLock.
        /// </summary>
        private void LogError(string function, Exception e)
        {
            // When the count is 0, 60, 120 and so on, the message goes out at trace level; counts
            // 1 to 59 log at verbose. So a burst of 61 errors gives two trace entries.
            if(logCounter%60 ==0)
            {
                logger.TraceFormat("{0}: has caught an exception {1}", function, e.Message);
            }
            else
            {
                logger.VerboseFormat("{0}: has caught an exception {1}", function, e.Message);
            }
            logCounter++;
        }

        private void LogErrorAlways(string function, Exception e)
        {
            logger.TraceFormat("{0}: has caught an exception {1}", function, e.Message);
        }
    }
}
