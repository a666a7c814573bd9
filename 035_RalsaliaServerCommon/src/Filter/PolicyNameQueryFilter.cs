using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Text match on the policy's "name" property.
    /// </summary>
    [QueryFilterType(ElementProperties.PolicyName)]
    public class PolicyNameQueryFilter : StringQueryFilter
    {
        public PolicyNameQueryFilter()
            : base("name", ElementProperties.PolicyName)
        {
            PageGetter = new PolicyPageGetter(this);
        }
    }
}
