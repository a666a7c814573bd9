/*
 * Treats policies as the same item when their IDs match, and hashes a policy to its ID widened to
 * long.
 */
namespace Ralsalia.Management.ClientLogic.Views
{
    using Ralsalia.Management.ClientLogic.Presentation;
    using Ralsalia.Management.Common;

    public class PolicyInfoIdentityComparer : IIdentityComparer<PolicyInfo>
    {
        public bool Equals(PolicyInfo x, PolicyInfo y)
        {
            // Two nulls count as equal, and one null against a policy is unequal, so the ID
            // comparison only runs when both exist.
            if (x == null && y == null)
            {
                return true;
            }

            if (x == null || y == null)
            {
                return false;
            }

            return x.ID.Equals(y.ID);
        }

        /// <summary>
        /// Requires a non-null policy.
        /// </summary>
        public long GetHashCode(PolicyInfo obj)
        {
            return obj.ID;
        }
    }
}
