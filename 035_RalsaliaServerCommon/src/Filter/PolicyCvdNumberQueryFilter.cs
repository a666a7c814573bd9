/*
 * Numeric policy filter tagged POLICY_CVD_NUMBER that compares the "cvdsCount" property and pages
 * its results through a PolicyPageGetter.
 */
using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.POLICY_CVD_NUMBER)]
    public class PolicyCvdNumberQueryFilter : NumericQueryFilter
    {
        public PolicyCvdNumberQueryFilter()
            : base("cvdsCount", ElementProperties.POLICY_CVD_NUMBER)
        {
            PageGetter = new PolicyPageGetter(this);
        }
    }
}
