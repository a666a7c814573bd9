/*
 * Declares a molder that runs with a progress token or through MoldForResume. It exposes a local
 * manifest and hard link steward, full-local counterparts of both, and a file access auditor. It
 * can be aborted gracefully or not, and FreeObjects is declared alongside.
 */
using Ralsalia.Agent;
using Ralsalia.Common;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public interface ILocalManifestMolder
    {
        void Mold(IProgressToken progressToken);
        void Abort(bool graceful);
        void MoldForResume();
        void FreeObjects();

        IStreamingManifest LocalManifest { get; }
        IHardLinkSteward LocalHardLinkSteward { get; }

        IStreamingManifest FullLocalManifest { get; }
        IHardLinkSteward FullLocalHardLinkSteward { get; }
        IFileAccessAuditor FileAccessAuditor { get; }
    }
}
