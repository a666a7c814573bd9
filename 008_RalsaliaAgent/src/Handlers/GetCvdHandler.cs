/*
 * Handles the reply to a version info request. The callback receives the status and the received
 * PvdInfo first; then, if the local state disagrees with the reply, the partial-diff cache is
 * reset. The inherited status-only OnComplete reports default(PvdInfo) and skips the check.
 */
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Net;
using System;

namespace Ralsalia.Agent.Handlers
{
    public class GetCvdHandler : SimpleResponseHandler<PvdInfo>
    {
        private readonly LocalState localState;
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(GetCvdHandler));
        private readonly INetEnvironment netEnvironment;

        public GetCvdHandler(LocalState localState, Action<ServerError, PvdInfo> callback, INetEnvironment netEnvironment) 
            : base(callback)
        {
            this.localState = localState;
            this.netEnvironment = netEnvironment;
        }

        public virtual void OnComplete(ServerError status, PvdInfo receivedCvdInfo)
        {
            Callback(status, receivedCvdInfo);

            if (MismatchDetected(receivedCvdInfo))
            {
                logger.InfoFormat("Version mismatch detected (local: {0}, remote: {1}) - resetting partial-diff cache",
                                   localState, receivedCvdInfo);
                netEnvironment.PartialDiffCreator.ResetCache();
            }
        }

        /// <summary>
        /// A missing local state counts as a mismatch even when the reply is null. Otherwise a null
        /// reply never mismatches, and a non-null one mismatches when its PvdId or MachineVersion
        /// differs from localState.PvdInfo.
        /// </summary>
        private bool MismatchDetected(PvdInfo receivedCvdInfo)
        {
            if (ReferenceEquals(localState, null))
            {
                return true;
            }

            if (ReferenceEquals(receivedCvdInfo, null))
            {
                return false;
            }

            if (!localState.PvdInfo.PvdId.Equals(receivedCvdInfo.PvdId))
            {
                return true;
            }

            if (!localState.PvdInfo.MachineVersion.Equals(receivedCvdInfo.MachineVersion))
            {
                return true;
            }

            return false;
        }
    }
}
