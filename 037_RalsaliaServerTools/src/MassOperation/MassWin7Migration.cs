/*
 * Entry point that runs the shared MassOperation driver with the Win7 migration logic and returns
 * its exit code.
 */
namespace Ralsalia.Server.Tools.MassOperation
{
    using Ralsalia.Server.Tools.Common;

    [PublicTool]
    public class MassWin7Migration
    {
        public static int Main(string[] args)
        {
            var massOperation = new MassOperation("MassWin7Migration");
            return massOperation.Go(new MassWin7MigrationLogic(), args);
        }
    }
}
