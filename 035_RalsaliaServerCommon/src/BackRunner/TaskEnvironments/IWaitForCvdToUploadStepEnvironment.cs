/*
 * Names a CVD to wait on, states whether it is obsolete, and offers a callback to report a CVD
 * that was not found.
 */
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments
{
    public interface IWaitForCvdToUploadStepEnvironment : IStepServerCommonEnvironment
    {
        PvdId CvdId { get; }

        bool IsCvdObsolete { get; }

        void ReportCvdNotFoundFailure(PvdId pvdId);
    }
}
