/*
 * Lists the updates Windows Update reports as not installed, creating a new update session through
 * its COM ProgID on each call. The searcher is set to offline mode and may not upgrade the update
 * service itself, so the search relies on update data already on the machine.
 * SafeGetPendingWindowsUpdates turns any failure, including an unsuccessful search result code,
 * into a logged error and an empty sequence.
 */
using System;
using System.Collections.Generic;
using WUApiLib;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Tee;
using System.Linq;

namespace Ralsalia.Desktop.Service
{
    public class WindowsUpdateSearcher
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(WindowsUpdateSearcher));
        
        public IEnumerable<IPendingWindowsUpdate> SafeGetPendingWindowsUpdates()
        {
            try
            {
                return UnsafeGetPendingWindowsUpdate();
            }
            catch (Exception e)
            {
                logger.Error("Failed looking for windows updates", e);
                return Enumerable.Empty<IPendingWindowsUpdate>();
            }
        }

        private static IEnumerable<IPendingWindowsUpdate> UnsafeGetPendingWindowsUpdate()
        {
            var updateSearcher = CreateUpdateSearcher();
            // "IsInstalled=0" selects every update that is not installed, whether downloaded or
            // not; the downloaded flag is recorded on each update rather than filtered here.
            var result = updateSearcher.Search("IsInstalled=0");
            if (result.ResultCode != OperationResultCode.orcSucceeded)
            {
                string message = string.Format("Searching finished with resultCode: {0}", result.ResultCode);
                // Any result code other than full success, including success with errors, is
                // raised here and caught by SafeGetPendingWindowsUpdates.
                throw new Exception(message);
            }

            var availableUpdates = result.Updates;
            if (availableUpdates == null)
            {
                return Enumerable.Empty<IPendingWindowsUpdate>();
            }

            var pendingWindowsUpdates = new List<IPendingWindowsUpdate>(availableUpdates.Count);
            foreach (IUpdate availableUpdate in availableUpdates)
            {
                pendingWindowsUpdates.Add(new PendingWindowsUpdate(availableUpdate));
            }
            return pendingWindowsUpdates;
        }

        private static IUpdateSearcher CreateUpdateSearcher()
        {
            var session = CreateSession();
            var updateSearcher = session.CreateUpdateSearcher();
            updateSearcher.Online = false;
            updateSearcher.CanAutomaticallyUpgradeService = false;
            return updateSearcher;
        }

        private static UpdateSession CreateSession()
        {
            // Passing true makes an unregistered ProgID throw instead of returning null, and that
            // exception also ends in the empty result.
            var sessionType = Type.GetTypeFromProgID("Microsoft.Update.Session", true);
            return (UpdateSession)Activator.CreateInstance(sessionType);
        }
    }
}
