using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// The creation date is read from the policy's "creationDate" property.
    /// </summary>
    [QueryFilterType(ElementProperties.PolicyCreatedDate)]
    public class PolicyDateQueryFilter : DateTimeQueryFilter
    {
        public PolicyDateQueryFilter()
            : base("creationDate", ElementProperties.PolicyCreatedDate)
        {
            PageGetter = new PolicyPageGetter(this);
        }
    }
}
