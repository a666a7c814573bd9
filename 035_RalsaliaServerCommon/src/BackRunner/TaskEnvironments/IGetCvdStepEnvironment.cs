using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments
{
    /// <summary>
    /// A step that works on the task's current CVD.
    /// </summary>
    public interface IGetCvdStepEnvironment : IStepServerCommonEnvironment
    {
        PvdId CvdId { get; }
    }
}
