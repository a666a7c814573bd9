/*
 * Date-time policy filter tagged POLICY_DATE that targets the "creationDate" property and pages
 * results through a PolicyPageGetter.
 */
using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.POLICY_DATE)]
    public class PolicyDateQueryFilter : DateTimeQueryFilter
    {
        public PolicyDateQueryFilter()
            : base("creationDate", ElementProperties.POLICY_DATE)
        {
            PageGetter = new PolicyPageGetter(this);
        }
    }
}
