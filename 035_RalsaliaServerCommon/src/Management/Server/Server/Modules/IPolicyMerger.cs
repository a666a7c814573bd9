/*
 * Contract that merges a user policy and user rules with a master policy into one DesktopPolicy.
 */
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    public interface IPolicyMerger
    {
        DesktopPolicy MergePolicies(DesktopPolicy userPolicy, BiRules userBiRules, DesktopPolicy masterPolicy);
    }
}
