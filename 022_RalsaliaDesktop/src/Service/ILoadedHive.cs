using System;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// A hive file loaded under a registry key; disposing unloads it.
    /// </summary>
    public interface ILoadedHive : IDisposable
    {
    }
}
