using System;
using System.Collections.Generic;
using System.Threading;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Gathers the distinct file paths reported while a timer runs. Construction registers with the
    /// purveyor, which starts collection and feeds Add. When the timer fires, FinishCollecting
    /// unregisters and publishes a snapshot, which Get returns. If the purveyor flagged an overflow
    /// first, no snapshot is published and Get stays null.
    /// </summary>
    public class MinimalSet : IMinimalSet, IDisposable
    {
        private IMinimalSetPurveyor purveyor;
        private Timer timer;
        private HashSet<string> paths = new HashSet<string>();
        private volatile DynamicMinimalSet minimalSet;
        private volatile bool overflowed;
        private Object lockObject = new Object();
        private readonly ILogger logger;

        public MinimalSet(int intervalMs, IMinimalSetPurveyor purveyor)
        {
            logger = LogFactory.GetLogger(typeof(MinimalSet));

            this.purveyor = purveyor;
            this.purveyor.Register(this);
            logger.DebugFormat("MinimalSet setting timer for {0} ms", intervalMs);
            timer = T.Self.SetTimer(intervalMs, FinishCollecting);
        }

        public void Add(IEnumerable<string> messages)
        {
            using (new Synchronizer(lockObject))
            {
                // UnionWith drops duplicates, so a path reported many times is kept once.
                paths.UnionWith(messages);
            }
        }

        /// <summary>
        /// Returns null in case of: Collecting did not finish / Collecting was aborted.
        /// </summary>
        /// <returns>Collected Minimal Set.</returns>
        public DynamicMinimalSet Get()
        {
            return minimalSet;
        }

        public void FinishCollecting()
        {
            logger.Debug("Finish Collecting");
            // The purveyor calls Add only on registered sets, under its own lock, so unregistering
            // before the snapshot stops further paths from arriving.
            purveyor.UnRegister(this);
            if (overflowed)
            {
                return;
            }
            CollectMinimalSet();
        }

        private void CollectMinimalSet()
        {
            var newMinimalSet = new DynamicMinimalSet();
            using (new Synchronizer(lockObject))
            {
                newMinimalSet.Items = new string[paths.Count];
                paths.CopyTo(newMinimalSet.Items);
            }
            // The array is fully filled before this volatile write, so a caller of Get sees either
            // null or a finished set.
            minimalSet = newMinimalSet;
        }

        public void Dispose()
        {
            logger.Debug("Dispose");
            // Calling UnRegister again after FinishCollecting does nothing, because removing an
            // absent entry from the purveyor's HashSet has no effect.
            purveyor.UnRegister(this);
            T.Self.CancelTimer(timer);
        }

        public void SetOverflowed()
        {
            overflowed = true;
        }
    }
}
