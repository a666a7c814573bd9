/*
 * Snapshot contract layered on IPathTranslator that takes, releases and shuts down a snapshot,
 * exposes its volumes and timestamp, and maps or tests real paths against it.
 */
using System.ServiceProcess;
using System.ServiceModel;
using System.Xml.Schema;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Manifest;
using Ralsalia.Agent;
using Ralsalia.Desktop.Common;
using Ralsalia.Common.DesktopUtils;

namespace Ralsalia.Desktop.Service
{
    public interface IVssSnapshot : IPathTranslator
    {
        void Take();
        void Release();
        void Shutdown();

        void Validate(string path);
        VSS_VOLUME[] Volumes { get; }
        string VssPath(string realPath);
        bool InSnapshot(string realPath);
        bool IsVolume(string realPath);

        long GetSnapshotTimestamp();
    }
}
