/*
 * Carries the same pre-revert version and upload time as the commit-layer environment, but
 * settable here, beside a read-only CVD id.
 */
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments.RevertToSnapshot
{
    public interface IPushCvdPropertiesEnvironment : IStepServerCommonEnvironment
    {
        ImageVersion PreRevertCvdVersion { get; set; }
        System.DateTime PreRevertCvdUploadTime { get;  set; }

        PvdId CvdId { get; }
    }
}
