using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Stores;

namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments
{
    /// <summary>
    /// A step that works on the devices of the task's current CVD.
    /// </summary>
    public interface ICommonDeviceOperationsEnvironment : IStepServerCommonEnvironment
    {
        PvdId CvdId { get; }

        IDeviceOperations DeviceOperations { get; }
    }
}
