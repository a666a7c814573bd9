using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments.BiLessRebase
{
    /// <summary>
    /// A step that captures a layer from the files of the task's CVD.
    /// </summary>
    public interface ICaptureLayerFromCvdStepEnvironment : IStepServerCommonEnvironment
    {
        PvdId CvdId { get; }

        /// <summary>
        /// Captures the layer and returns its identifier.
        /// </summary>
        ImageIdentifier CaptureLayer();
    }
}
