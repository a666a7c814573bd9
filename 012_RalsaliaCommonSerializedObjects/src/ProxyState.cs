/*
 * Lists proxy states Disabled, Enabled and Paused, with fixed values 0 to 2.
 */
using System;

namespace Ralsalia.Common.SerializedObjects
{
    [Serializable]
    public enum ProxyState
    {
        Disabled = 0,
        Enabled = 1,
        Paused = 2
    }
}
