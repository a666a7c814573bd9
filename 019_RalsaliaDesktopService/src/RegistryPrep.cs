using System;
using System.Collections.Generic;
using Ralsalia.Agent;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
    public class RegistryPrep : IRegistryPrep
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof (RegistryPrep));

        private Exception lastException;

        private List<IThread> createdThreads = new List<IThread>();
        private IHiveLaunchpad hiveLaunchpad;
        private IHiveCocoon hiveCocoon;
        private IPathTranslator pathTranslator = T.Self.CreateSkeletonPathTranslator(@"StagingArea\CVD\");
        private IMarquee marquee = T.Self.GetMarquee();
        private IPathLore paths = T.Self.GetPathLore();
        private IVssSnapshot vssSnapshot = T.Self.GetVssSnapshot();
        
        private IProgressToken progressToken; // reused for all threads
        private UInt64 numOfMergedHives;
        private volatile int abortGeneration;

        private readonly object createdThreadLock = new object();
        private readonly object hiveReviverLock = new object();

        public RegistryPrep()
        {
            hiveCocoon = T.Self.CreateHiveCocoon();
            hiveLaunchpad = T.Self.CreateHiveLaunchpad();
        }

        /// <summary>
        /// Called when a download of a manifest node has completed
        /// If the path is a hive, it is revived on a separate thread, waiting for Wait to be called
        /// Wait is then expected to verify the results. Unless, of course we run into:
        /// 1) Abort is called (e.g. by the chunk transferer on an exception such as updated WS)
        /// 2) An exception is thrown from within any of the threads
        /// 
        /// Abort should be called by streaming in these cases:
        /// 1) Abort() is called
        /// 2) Wait() throws an exception
        /// </summary>
        public bool OnDownloadItemComplete(string path)
        {
            string hiveToRevive;
            hiveLaunchpad.OnDownloadItemComplete(path, out hiveToRevive);
            if (hiveToRevive == null) return false;

            var operation = ConvertCurrentOperation();
            logger.DebugFormat("OnDownloadItemComplete {0}, hiveToRevive: {1}", path, hiveToRevive);
            var hivePath = hiveToRevive;
            var generation = abortGeneration;
            // The operation is fixed from the current state before the thread starts, so a later
            // state change does not affect this hive.
            var thread = T.Self.CreateThread(() => ReviveHive(hivePath, operation, generation));
            AddToCreatedThreads(thread);
            thread.Start();
            return true;
        }

        private void AddToCreatedThreads(IThread thread)
        {
            lock(createdThreadLock)
                createdThreads.Add(thread);
        }

        /// <summary>
        /// Will only return when all threads are no longer active
        /// This time can be quite long, depending on number of hives (which currently has no limit)
        /// 
        /// IMPORTANT - If transfer fails after this was called, Abort must be called. Also verifier can fail here
        /// in case there are missing hives
        /// </summary>
        public void Wait()
        {
            logger.Debug("Wait");
            // The order matters here: threads are joined first, then the snapshot is validated,
            // then any stored error is rethrown, and hive arrival is checked last.
            JoinAllThreads();
            ValidateVss();
            ThrowLastExceptionIfAny();

            VerifyAllHivesArrived();
            ClearState();
            logger.Debug("Wait done");
        }

        public void SetProgressToken(IProgressToken progressToken)
        {
            this.progressToken = progressToken;
            // The progress counts hives, not bytes: the total is the number of base image hives,
            // and the count carries over merges that finished before the token was set.
            this.progressToken.TotalBytes = (UInt64) Constants.BaseImageHiveNames.Length;
            this.progressToken.ByteCount = this.numOfMergedHives;
        }

        private void ValidateVss()
        {
            vssSnapshot.Validate(null);
        }

        private void ThrowLastExceptionIfAny()
        {
            // Only the last failure is kept, so when several threads fail, the earlier errors are
            // lost.
            if (lastException == null) return;
            var e = lastException;
            lastException = null;
            throw e;
        }

        public void Abort(bool graceful)
        {
            logger.TraceFormat("Abort: aborting connection");
            SafeSetQuitRegistryEvent();
            abortGeneration++;
            // The quit event is set before joining, so running merges stop at their next check; it
            // is reset only after the join, so that no thread misses it.
            if (graceful)
                JoinAllThreads();
            SafeResetQuitRegistryEvent();
            ClearState();

            progressToken = null;
            numOfMergedHives = 0;
            lastException = null;
        }

        private void SafeSetQuitRegistryEvent()
        {
            try
            {
                T.Self.GetRegistryQuitEvent().SetQuitEvent();
            }
            catch (Exception e)
            {
                logger.WarnFormat("SafeSetQuitRegistryEvent: Failed setting event {0}", e.Message);
            }
        }

        // Note: Reset event must be called after all threads aborted to zero probability of race
        private void SafeResetQuitRegistryEvent()
        {
            try
            {
                T.Self.ResetQuitRegistryEvent();
            }
            catch (Exception e)
            {
                logger.WarnFormat("ResetQuitRegistryEvent: Failed resetting event {0}", e.Message);
            }
        }

        private void VerifyAllHivesArrived()
        {
            hiveLaunchpad.VerifyAllHivesArrived();
        }

        private void ClearState()
        {
            lock(createdThreadLock)
            {
                createdThreads.Clear();
                hiveLaunchpad.ClearState();
            }
        }

        private void JoinAllThreads()
        {
            lock(createdThreadLock)
            {
                foreach (var thread in createdThreads)
                    thread.Join();
                createdThreads.Clear();
            }
        }

        /// <summary>
        /// Synchronized against revive hive, because it modifies registry
        /// </summary>
        private void ReviveHive(string realPath, CommitOperation operation, int generation)
        {
            logger.TraceFormat("ReviveHive: {0} {1} - waiting for lock", realPath, operation);
            // Hives are merged one at a time, because every merge changes the live registry.
            lock(hiveReviverLock)
            {
                if (generation != abortGeneration)
                    return; // aborted while waiting for the lock
                try
                {
                    UnlockedReviveHive(realPath, operation);
                    IncrementProgressToken();
                }
                catch (QuitEventException)
                {
                    logger.InfoFormat("Caught quit event");
                    return; // no notify
                }
                catch (Exception e)
                {
                    logger.InfoFormat("Caught exception, keeping until Apply is called: {0}", e);
                    lastException = e;
                    return; // no notify
                }
            }
        }

        private void IncrementProgressToken()
        {
            numOfMergedHives++;
            if (progressToken != null)
                progressToken.ByteCount = numOfMergedHives;
        }

        private void UnlockedReviveHive(string normalPath, CommitOperation operation)
        {
            logger.TraceFormat("ReviveHive: {0} {1} - starting to work", normalPath, operation);
            CheckQuitEvents();
            switch (operation)
            {
                case CommitOperation.DownloadImage:
                    hiveCocoon.MergeHive(normalPath);
                    break;
                case CommitOperation.LiveAppDelivery:
                    hiveCocoon.LiveMergeHive(normalPath);
                    break;
                case CommitOperation.Rebase:
                    hiveCocoon.RebaseMergeHive(normalPath);
                    break;
                case CommitOperation.Migration:
                    hiveCocoon.MigrationMergeHive(normalPath);
                    break;
                case CommitOperation.Restore:
                    hiveCocoon.RestoreHive(normalPath);
                    break;
                case CommitOperation.RestoreUserData:
                    hiveCocoon.RestoreUserDataHive(normalPath);
                    break;
            }
            logger.TraceFormat("ReviveHive: {0} {1} - work done", normalPath, operation);
        }

        private CommitOperation ConvertCurrentOperation()
        {
            switch (marquee.State)
            {
                case DesktopState.DownloadImage:
                    return CommitOperation.DownloadImage;

                case DesktopState.LiveAppDelivery:
                    return CommitOperation.LiveAppDelivery;

                case DesktopState.Rebase:
                    return CommitOperation.Rebase;

                case DesktopState.Migration:
                    return CommitOperation.Migration;

                case DesktopState.Restore:
                    return CommitOperation.Restore;

                case DesktopState.RestoreUserData:
                    return CommitOperation.RestoreUserData;

                // Any state other than the six update, backup and restore states is rejected
                // before a thread is created.
                default:
                    throw new ArgumentException(String.Format("Unexpected state {0}", marquee.State));
            }
        }

        private void CheckQuitEvents()
        {
            T.Self.GetQuitEvent().CheckQuitEvent();
            T.Self.GetRegistryQuitEvent().CheckQuitEvent();
        }
    }
}
