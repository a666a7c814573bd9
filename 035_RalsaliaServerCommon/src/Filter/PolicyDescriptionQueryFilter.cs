/*
 * String policy filter on the "description" property, tagged POLICY_DESCRIPTION, whose constructor
 * attaches a PolicyPageGetter to the instance.
 */
using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.POLICY_DESCRIPTION)]
    public class PolicyDescriptionQueryFilter : StringQueryFilter
    {
        public PolicyDescriptionQueryFilter()
            : base("description", ElementProperties.POLICY_DESCRIPTION)
        {
            PageGetter = new PolicyPageGetter(this);
        }
    }
}
