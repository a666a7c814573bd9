/*
 * Entry point that runs the shared MassOperation driver with the migration logic and returns its
 * exit code.
 */
namespace Ralsalia.Server.Tools.MassOperation
{
    using Ralsalia.Server.Tools.Common;

    [PublicTool]
    public class MassMigration
    {
        public static int Main(string[] args)
        {
            var massOperation = new MassOperation("MassMigration");
            var result = massOperation.Go(new MassMigrationLogic(), args);

            return result;
        }
    }
}
