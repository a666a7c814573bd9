/*
 * String policy filter on the "name" property, tagged POLICY_NAME, paging results through a
 * PolicyPageGetter.
 */
using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.POLICY_NAME)]
    public class PolicyNameQueryFilter : StringQueryFilter
    {
        public PolicyNameQueryFilter()
            : base("name", ElementProperties.POLICY_NAME)
        {
            PageGetter = new PolicyPageGetter(this);
        }
    }
}
