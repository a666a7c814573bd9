/*
 * Numeric policy filter tagged POLICY_REF_CVD_NUMBER that compares the same "cvdsCount" path as
 * POLICY_CVD_NUMBER and pages through a PolicyPageGetter.
 */
using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.POLICY_REF_CVD_NUMBER)]
    public class PolicyRefCvdNumberQueryFilter : NumericQueryFilter
    {
        public PolicyRefCvdNumberQueryFilter()
            : base("cvdsCount", ElementProperties.POLICY_REF_CVD_NUMBER)
        {
            PageGetter = new PolicyPageGetter(this);
        }
    }
}
