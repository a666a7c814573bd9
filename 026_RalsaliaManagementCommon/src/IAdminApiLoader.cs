using System;

namespace Ralsalia.Management.Common
{
    /// <summary>
    /// An admin API connection that reconnects and retries on failure (AdminApiLoader); the web
    /// parts open one per call and dispose it, which closes the channel.
    /// </summary>
    public interface IAdminApiLoader : IAdminApi, IDisposable
    {
    }
}
