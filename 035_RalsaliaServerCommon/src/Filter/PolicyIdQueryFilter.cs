/*
 * Numeric policy filter tagged POLICY_ID that compares the "policyid" property and pages through a
 * PolicyPageGetter.
 */
using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.POLICY_ID)]
    public class PolicyIdQueryFilter : NumericQueryFilter
    {
        public PolicyIdQueryFilter()
            : base("policyid", ElementProperties.POLICY_ID)
        {
            PageGetter = new PolicyPageGetter(this);
        }
    }
}
