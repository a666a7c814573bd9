using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Compares major and minor version as a pair; "policyid" is passed as the first path.
    /// </summary>
    [QueryFilterType(ElementProperties.PolicyVersion)]
    public class PolicyVersionQueryFilter : ImageVersionQueryFilter
    {
        public PolicyVersionQueryFilter()
            :
                base("policyid", "majorVersion", "minorVersion", ElementProperties.PolicyVersion)
        {
            PageGetter = new PolicyVersionPageGetter(this);
        }
    }
}
