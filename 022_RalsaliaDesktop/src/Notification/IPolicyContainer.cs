/*
 * Exposes the current desktop policy with its identifier, and a call that may refresh the policy
 * for a given identifier.
 */
#region

using Ralsalia.Common.SerializedObjects;

#endregion

namespace Ralsalia.Desktop.Notification
{
    public interface IPolicyContainer
    {
        PolicyIdentifier PolicyId { get;  }
        DesktopPolicy Policy { get; }
        void UpdatePolicyIfNeeded(PolicyIdentifier policyId);
    }
}
