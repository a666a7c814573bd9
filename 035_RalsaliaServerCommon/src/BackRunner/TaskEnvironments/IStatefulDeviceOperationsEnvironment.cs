/*
 * Extends common device operations with a settable array of original device states.
 */
namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments
{
    public interface IStatefulDeviceOperationsEnvironment : ICommonDeviceOperationsEnvironment
    {
        DeviceState[] OriginalContainersState { get; set; }
    }
}
