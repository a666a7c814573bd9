using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments.BiLessRebase
{
    /// <summary>
    /// A step that puts a reference CVD back as it was before the task used it.
    /// </summary>
    public interface IResetRefCvdEnvironment : IStepServerCommonEnvironment
    {
        PvdId CvdId { get; }

        void ResetRefCvd();
    }
}
