/*
 * Upload contract with three ways to start, a resume call, and a completion callback that receives
 * the server error code and the resulting ImageVersion.
 */
using System.ServiceProcess;
using System.ServiceModel;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Manifest;
using Ralsalia.Agent;
using Ralsalia.Desktop.Common;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Desktop.Shims;

namespace Ralsalia.Desktop.Service
{
    public interface IUploadOperation
    {
        void StartUpload();
        void StartDayZeroUpload();
        void StartOldServerCvdUpload();
        void OnUploadCompleted(ServerError errorCode, ImageVersion imageVersion);
        void ResumeUpload();
    }
}
