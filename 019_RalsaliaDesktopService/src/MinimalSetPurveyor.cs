/*
 * Feeds file-open hints from a driver hint pipe to every registered minimal set. A worker thread
 * runs HandleHints, which drains the pipe and hands the file paths to each set. If the pipe
 * reports an overflow, it flags every set as overflowed instead. The pipe collects while at least
 * one set is registered: Register starts it, and UnRegister stops it when the last set leaves.
 * lockObject guards the registered sets and the pipe's start and stop calls. Abort stops the
 * worker, disposes the sets and then the pipe.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;


namespace Ralsalia.Desktop.Service
{
    public class MinimalSetPurveyor : IMinimalSetPurveyor
    {
        private IWorkerThread workerThread;
        private IHintPipe pipe;
        readonly ILogger logger = LogFactory.GetLogger(typeof(MinimalSetPurveyor));
        readonly IEventLogger eventLogger = T.Self.GetEventLogger();

        private HashSet<IMinimalSet> minimalSets = new HashSet<IMinimalSet>();
        private Object lockObject = new Object();

        public MinimalSetPurveyor()
        {
            CreateAndConnect();
            StartWorker();
        }

        public void Register(IMinimalSet minimalSet)
        {
            logger.Debug("Register");
            using (new Synchronizer(lockObject))
            {
                minimalSets.Add(minimalSet);
                // StartCollecting runs on every registration, even when the pipe is already
                // collecting for earlier sets.
                StartCollecting();
            }
        }

        public void UnRegister(IMinimalSet minimalSet)
        {
            logger.Debug("UnRegister");
            using (new Synchronizer(lockObject))
            {
                minimalSets.Remove(minimalSet);
                // HasRegisteredMinimalSet and the start/stop helpers take lockObject themselves.
                // Here they are called with the lock already held; from HandleHints and Abort they
                // are called without it.
                if (!HasRegisteredMinimalSet())
                {
                    StopCollecting();
                }
            }
        }

        private bool HasRegisteredMinimalSet()
        {
            using (new Synchronizer(lockObject))
            {
                return minimalSets.Count != 0;
            }
        }

        public void Abort(bool graceful)
        {
            logger.DebugFormat("Abort graceful={0}", graceful);
            workerThread.Abort(graceful);
            DisposeRegisteredMinimalSets();
            if (graceful)
            {
                StopCollecting();
            }
            logger.Trace("Disposing pipe.");
            pipe.Dispose();
            logger.Debug("Abort finished.");
        }

        private void DisposeRegisteredMinimalSets()
        {
            using (new Synchronizer(lockObject))
            {
                // MinimalSet.Dispose calls UnRegister, which removes entries from minimalSets.
                // Iterating a copy avoids changing the HashSet while it is being enumerated. When
                // the last set goes, UnRegister has already stopped the pipe.
                var minimalSetsToDispose = new List<IMinimalSet>(minimalSets);
                foreach (var minimalSet in minimalSetsToDispose)
                {
                    minimalSet.Dispose();
                }
            }
        }

        private void StopCollecting()
        {
            logger.Debug("Stop minimal set pipe");
            using (new Synchronizer(lockObject))
            {
                pipe.StopCollecting();
            }
        }

        private void StartCollecting()
        {
            logger.Debug("Start minimal set pipe");
            using (new Synchronizer(lockObject))
            {
                pipe.StartCollecting();
            }
        }

        public void HandleHints()
        {
            // With no registered set, the pipe is not read at all on this tick.
            if (!HasRegisteredMinimalSet())
            {
                return;
            }
            try
            {
                UnsafeHandleHints();
            }
            catch (Win32Exception e)
            {
                // Only Win32Exception is logged and swallowed here; any other exception propagates
                // out of HandleHints to the worker thread.
                logger.DebugFormat("HandleHints failed: {0}", e);
            }
        }

        private void UnsafeHandleHints()
        {
            var validHintsFromDriver = pipe.GetAllMessages();
            // Messages are drained before the overflow check. On overflow, that batch is discarded
            // and every registered set is flagged, so a MinimalSet then publishes nothing from
            // FinishCollecting.
            if (IsPipeOverflowed())
            {
                LockedPurveyOverflow();
                return;
            }
            var paths = new List<string>();
            foreach (var hint in validHintsFromDriver)
            {
                paths.Add(hint.FilePath);
            }
            logger.VerboseFormat("Received {0} open hints from driver.", validHintsFromDriver.Count);
            LockedPurveyPaths(paths);
        }

        private void LockedPurveyPaths(List<string> paths)
        {
            using (new Synchronizer(lockObject))
            {
                // The same list goes to every set; MinimalSet.Add copies the strings into its own
                // HashSet.
                foreach (var minimalSet in minimalSets)
                {
                    minimalSet.Add(paths);
                }
            }
        }

        private void LockedPurveyOverflow()
        {
            using (new Synchronizer(lockObject))
            {
                foreach (var minimalSet in minimalSets)
                {
                    minimalSet.SetOverflowed();
                }
            }
        }

        private void CreateAndConnect()
        {
            logger.Debug("Create And Connect minimal set pipe");
            pipe = T.Self.CreateHintPipe();
            pipe.Connect(@"\MirageOpenedHintPort");
        }

        private void StartWorker()
        {
            workerThread = T.Self.CreateWorkerThread(HandleHints, 1000);
        }

        private bool IsPipeOverflowed()
        {
            if (!pipe.Overflowed())
            {
                return false;
            }
            logger.WarnFormat("Dynamic minimal set queue overflowed, recorded minimal set will be ignored.");
            eventLogger.Log(EventLogEntryType.Information, EventCodes.MajorCode.MINIMAL_SET_QUEUE_OVERFLOW, EventCodes.MinorCode.NONE, "");
            return true;
        }
    }
}
