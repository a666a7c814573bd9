using System.Linq;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3.MoveCvd
{
    /// <summary>
    /// Waits, yielding, until every image to clone is on the target volume.
    /// </summary>
    public class WaitForBisToBeClonedStep : EnvironmentTaskStepBase<IWaitForBisToBeClonedEnvironment>
    {
        public WaitForBisToBeClonedStep(IWaitForBisToBeClonedEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            var bisToClone = Environment.BisToClone;
            if (bisToClone == null || bisToClone.All(bi => Environment.BiLocator.IsOnVolume(bi, Environment.TargetVolume)))
            {
                return Success();
            }
            return Yield();
        }
    }
}
