namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments
{
    /// <summary>
    /// The operation that will be performed on the virtual device.
    /// </summary>
    public enum StatelessDeviceOperation
    {
        /// <summary>
        /// Device revocation, don't mark it with any new action (e.g. wipe FCV).
        /// </summary>
        Disconnect,

        /// <summary>
        /// Device revocation, mark the device with pending action and do not calculate the action if existing.
        /// </summary>
        DisconnectAndMarkPendingAction,
        
        DisconnectAndRemove,

        Remove,
    }

    /// <summary>
    /// Unlike the stateful contract, this one holds no original container states, only the
    /// operation chosen by ActionType.
    /// </summary>
    public interface IStatelessDeviceOperationsEnvironment : ICommonDeviceOperationsEnvironment
    {
        StatelessDeviceOperation ActionType { get; }
    }
}
