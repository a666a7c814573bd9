using System;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Stores
{
    /// <summary>
    /// Operations on devices as a whole, on devices loaded in the caller's unit of work (the
    /// changes are written when it commits).
    /// </summary>
    public class DevicesStore : IDevicesStore
    {
        /// <summary>
        /// The device no longer waits: the restore token it waited with becomes the confirmed one,
        /// and a system-only restore is flagged on its CVD.
        /// </summary>
        public void ConfirmRestore(Container container, bool systemOnly)
        {
            Pvd cvd = container.Pvd;
            cvd.ConfirmedRestoreToken = cvd.PendingRestoreToken;
            cvd.PendingRestoreToken = null;
            if (systemOnly)
            {
                cvd.ActionFlags |= ActionFlags.RestoreSystemOnly;
            }
            container.PendingState = PendingState.NotPending;
            container.OperationTime = DateTime.UtcNow;
        }
    }
}
