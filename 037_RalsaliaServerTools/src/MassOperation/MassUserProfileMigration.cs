/*
 * Entry point that runs the shared MassOperation driver with the user profile migration logic and
 * returns its exit code.
 */
namespace Ralsalia.Server.Tools.MassOperation
{
    using Ralsalia.Server.Tools.Common;

    [PublicTool]
    public class MassUserProfileMigration
    {
        public static int Main(string[] args)
        {
            var massOperation = new MassOperation("MassUserProfileMigration");
            var result = massOperation.Go(new MassUserProfileMigrationLogic(), args);

            return result;
        }
    }
}
