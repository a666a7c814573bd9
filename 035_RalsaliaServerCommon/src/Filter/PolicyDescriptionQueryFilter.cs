using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Text match on the policy's "description" property.
    /// </summary>
    [QueryFilterType(ElementProperties.PolicyDescription)]
    public class PolicyDescriptionQueryFilter : StringQueryFilter
    {
        public PolicyDescriptionQueryFilter()
            : base("description", ElementProperties.PolicyDescription)
        {
            PageGetter = new PolicyPageGetter(this);
        }
    }
}
