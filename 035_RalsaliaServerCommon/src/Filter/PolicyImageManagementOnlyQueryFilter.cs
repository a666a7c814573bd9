using Ralsalia.Common;
namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Yes/no filter backed by the stored "noUploads" flag.
    /// </summary>
    [QueryFilterType(ElementProperties.PolicyImageManagementOnly)]
    public class PolicyImageManagementOnlyQueryFilter : BoolQueryFilter
    {
        public PolicyImageManagementOnlyQueryFilter() : base("noUploads", ElementProperties.PolicyImageManagementOnly)
        {
            PageGetter = new PolicyPageGetter(this);
        }
    }
}
