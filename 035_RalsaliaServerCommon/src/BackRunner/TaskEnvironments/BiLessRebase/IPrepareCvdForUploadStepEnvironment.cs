using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments.BiLessRebase
{
    /// <summary>
    /// A step that has the CVD's device upload it once more.
    /// </summary>
    public interface IPrepareCvdForUploadStepEnvironment : IStepServerCommonEnvironment
    {
        PvdId CvdId { get; }
    }
}
