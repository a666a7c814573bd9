/*
 * Write-only CvdId lets a step hand out a CVD id it produced.
 */
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments
{
    public interface ISetCvdStepEnvironment : IStepServerCommonEnvironment
    {
        PvdId CvdId { set; }
    }
}
