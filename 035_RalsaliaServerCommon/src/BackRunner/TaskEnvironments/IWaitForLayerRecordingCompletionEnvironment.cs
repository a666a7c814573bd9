/*
 * Reads a CVD id and hands back a BiIdentifier through a write-only property.
 */
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments
{
    public interface IWaitForLayerRecordingCompletionEnvironment : IStepServerCommonEnvironment
    {
        PvdId CvdId { get; }
        ImageIdentifier BiIdentifier { set; }
    }
}
