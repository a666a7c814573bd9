/*
 * Version filter tagged POLICY_VERSION that hands "policyid" plus the "majorVersion" and
 * "minorVersion" paths to the image-version base and pages through a PolicyVersionPageGetter.
 */
using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.POLICY_VERSION)]
    public class PolicyVersionQueryFilter : ImageVersionQueryFilter
    {
        public PolicyVersionQueryFilter()
            :
                base("policyid", "majorVersion", "minorVersion", ElementProperties.POLICY_VERSION)
        {
            PageGetter = new PolicyVersionPageGetter(this);
        }
    }
}
