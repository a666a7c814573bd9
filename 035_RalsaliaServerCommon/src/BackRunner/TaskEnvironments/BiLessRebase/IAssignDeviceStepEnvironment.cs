using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments.BiLessRebase
{
    /// <summary>
    /// A step that gives the CVD's device the image the task made for it.
    /// </summary>
    public interface IAssignDeviceStepEnvironment : IStepServerCommonEnvironment
    {
        PvdId CvdId { get; }

        /// <summary>
        /// Assigns the image to the CVD's device.
        /// </summary>
        void AssignDevice();
    }
}
