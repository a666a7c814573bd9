/*
 * Contract for a component that callers tell to upload, to abort gracefully or not, and that a
 * login occurred.
 */
using System.ServiceProcess;
using System.ServiceModel;
using Ralsalia.Common;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Agent;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Shims;

namespace Ralsalia.Desktop.Service
{
    public interface IStenographer
    {
        void Upload();
        void Abort(bool graceful);
        void OnLogin();
    }
}
