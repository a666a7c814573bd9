using Ralsalia.Common.Logger;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments.BiLessRebase;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3.BiLessRebase
{
    /// <summary>
    /// Captures a layer from the reference CVD's files.
    /// </summary>
    public class CaptureLayerFromRefCvdStep : EnvironmentTaskStepBase<ICaptureLayerFromCvdStepEnvironment>
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(CaptureLayerFromRefCvdStep));

        public CaptureLayerFromRefCvdStep(ICaptureLayerFromCvdStepEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            var layer = Environment.CaptureLayer();
            logger.InfoFormat("Captured layer {0} from CVD {1}", layer, Environment.CvdId);
            return Success();
        }
    }
}
