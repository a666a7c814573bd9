using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments.BiLessRebase
{
    /// <summary>
    /// Attach a previously created CVD to an existing task
    /// </summary>
    public interface IAttachCvdToWorkTaskStepEnvironment : IStepServerCommonEnvironment
    {
        /// <summary>
        /// The existing task that the CVD given by CvdId is attached to.
        /// </summary>
        TaskId TaskId { get; }
        PvdId CvdId { get; }
    }
}
