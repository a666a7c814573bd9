/*
 * Boolean policy filter tagged POLICY_IMAGE_MANAGEMENT_ONLY that reads the "noUploads" property
 * and pages results through a PolicyPageGetter bound to itself.
 */
using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.POLICY_IMAGE_MANAGEMENT_ONLY)]
    public class PolicyImageManagementOnlyQueryFilter : BoolQueryFilter
    {
        public PolicyImageManagementOnlyQueryFilter() : base("noUploads", ElementProperties.POLICY_IMAGE_MANAGEMENT_ONLY)
        {
            PageGetter = new PolicyPageGetter(this);
        }
    }
}
