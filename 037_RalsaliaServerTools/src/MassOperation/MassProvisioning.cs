/*
 * Entry point that runs the shared MassOperation driver with the provisioning logic and returns
 * its exit code.
 */
namespace Ralsalia.Server.Tools.MassOperation
{
    using Ralsalia.Server.Tools.Common;

    [PublicTool]
    public class MassProvisioning
    {
        public static int Main(string[] args)
        {
            var massOperation = new MassOperation("MassProvisioning");
            return massOperation.Go(new MassProvisioningLogic(), args);
        }
    }
}
