using Ralsalia.Server.Common.BackRunner.TaskEnvironments;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3
{
    /// <summary>
    /// Disconnects or removes the CVD's devices, as the task's state asks.
    /// </summary>
    public class StatelessDeviceOperationsStep : EnvironmentTaskStepBase<IStatelessDeviceOperationsEnvironment>
    {
        public StatelessDeviceOperationsStep(IStatelessDeviceOperationsEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            var devices = Environment.DeviceOperations;
            switch (Environment.ActionType)
            {
                case StatelessDeviceOperation.Disconnect:
                    devices.DisconnectCvdDevices(Environment.CvdId, false);
                    break;
                case StatelessDeviceOperation.DisconnectAndMarkPendingAction:
                    devices.DisconnectCvdDevices(Environment.CvdId, true);
                    break;
                case StatelessDeviceOperation.DisconnectAndRemove:
                    devices.DisconnectCvdDevices(Environment.CvdId, false);
                    devices.RemoveCvdDevices(Environment.CvdId);
                    break;
                case StatelessDeviceOperation.Remove:
                    devices.RemoveCvdDevices(Environment.CvdId);
                    break;
            }
            return Success();
        }
    }
}
