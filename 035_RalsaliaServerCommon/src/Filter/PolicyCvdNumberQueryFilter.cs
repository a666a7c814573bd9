using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Same "cvdsCount" path as PolicyRefCvdNumberQueryFilter; only the field code differs.
    /// </summary>
    [QueryFilterType(ElementProperties.PolicyCvdNumber)]
    public class PolicyCvdNumberQueryFilter : NumericQueryFilter
    {
        public PolicyCvdNumberQueryFilter()
            : base("cvdsCount", ElementProperties.PolicyCvdNumber)
        {
            PageGetter = new PolicyPageGetter(this);
        }
    }
}
