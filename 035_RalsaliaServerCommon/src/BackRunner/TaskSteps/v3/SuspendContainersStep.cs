using Ralsalia.Common.Logger;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3
{
    /// <summary>
    /// Suspends the devices of the CVD, keeping the modes they had so a later step can restore
    /// them. Modes kept by an earlier run of this step are not replaced.
    /// </summary>
    public class SuspendContainersStep : EnvironmentTaskStepBase<IStatefulDeviceOperationsEnvironment>
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(SuspendContainersStep));

        public SuspendContainersStep(IStatefulDeviceOperationsEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            DeviceState[] states = Environment.DeviceOperations.SuspendCvdDevices(Environment.CvdId);
            if (Environment.OriginalContainersState == null || Environment.OriginalContainersState.Length == 0)
            {
                Environment.OriginalContainersState = states;
            }
            logger.DebugFormat("Suspended {0} devices of CVD {1}", states.Length, Environment.CvdId);
            return Success();
        }
    }
}
