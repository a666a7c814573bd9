/*
 * Callback that receives a device id and a flag for whether it was removed.
 */
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Server
{
    public delegate void OnRemove(ContainerId deviceId, bool removed);
}
