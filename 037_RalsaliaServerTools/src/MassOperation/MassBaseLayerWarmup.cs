/*
 * Entry point that runs the shared MassOperation driver with the base-layer warmup logic and
 * returns its exit code.
 */
namespace Ralsalia.Server.Tools.MassOperation
{
    using Ralsalia.Server.Tools.Common;
    using Ralsalia.Server.Tools.MassBaseLayerWarmup;

    [PublicTool]
    public class MassBaseLayerWarmup
    {
        public static int Main(string[] args)
        {
            var massOperation = new MassOperation("MassBaseLayerWarmup");
            var result = massOperation.Go(new MassBaseLayerWarmupLogic(), args);

            return result;
        }
    }
}
