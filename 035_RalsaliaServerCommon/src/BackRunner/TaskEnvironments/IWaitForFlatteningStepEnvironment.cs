/*
 * Supplies a CVD id and a volume mounter to a step that waits on flattening.
 */
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments
{
    public interface IWaitForFlatteningStepEnvironment : IStepServerCommonEnvironment
    {
        PvdId CvdId { get; }
        IVolumeMounter VolumeMounter { get; }
    }
}
