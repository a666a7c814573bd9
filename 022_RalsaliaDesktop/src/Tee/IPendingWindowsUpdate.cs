/*
 * Read-only view of one update with its name, type and download state.
 */
using System;

namespace Ralsalia.Desktop.Tee
{
    public interface IPendingWindowsUpdate
    {
        string Name { get; }
        string Type { get; }
        bool IsDownloaded { get; }
    }
}
