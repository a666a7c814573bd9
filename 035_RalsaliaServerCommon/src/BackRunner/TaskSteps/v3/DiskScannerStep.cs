using Ralsalia.Server.Common.BackRunner.Scanners;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3
{
    /// <summary>
    /// Runs the state's scanner from where the task's last run left it. The step is done when
    /// the scanner went over everything; when its bound stopped it, the task yields and the next
    /// run goes on from the point kept in LastDone.
    /// </summary>
    public class DiskScannerStep : EnvironmentTaskStepBase<IScannerEnvironment>
    {
        public DiskScannerStep(IScannerEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            IIterativeScanner scanner = Environment.Scanner;
            try
            {
                scanner.Scan(Environment.LastDone, Environment.QueueStatus);
            }
            catch (TaskStoppedException)
            {
                Environment.LastDone = scanner.LastDone;
                return Yield();
            }
            Environment.LastDone = scanner.LastDone;
            return scanner.LastDone == null ? Success() : Yield();
        }
    }
}
