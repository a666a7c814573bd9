/*
 * Gives the list view each policy's integer ID as its identity key.
 */
namespace Ralsalia.Management.ClientLogic.Views
{
    using Ralsalia.Management.ClientLogic.Presentation;
    using Ralsalia.Management.Common;

    internal class PolicyInfoIdentityExtractor : IIdentityExtractor<PolicyInfo, int>
    {
        public int ExtractIdentity(PolicyInfo element)
        {
            return element.ID;
        }
    }
}
