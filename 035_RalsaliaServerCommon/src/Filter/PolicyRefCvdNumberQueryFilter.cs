using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Shares "cvdsCount" with PolicyCvdNumberQueryFilter; only the field code differs.
    /// </summary>
    [QueryFilterType(ElementProperties.PolicyRefCvdNumber)]
    public class PolicyRefCvdNumberQueryFilter : NumericQueryFilter
    {
        public PolicyRefCvdNumberQueryFilter()
            : base("cvdsCount", ElementProperties.PolicyRefCvdNumber)
        {
            PageGetter = new PolicyPageGetter(this);
        }
    }
}
