/*
 * The kinds of assignment: AssignBi, Migration, EnforceBi, EnforceBiWithMCleanup and Provisioning.
 */
namespace Ralsalia.Server.Common.Stores
{
    public enum AssignBiType
    {
        AssignBi,
        Migration,
        EnforceBi,
        EnforceBiWithMCleanup,
        Provisioning
    }
}
