using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Management.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Text filter on the base image description. Substring operators use escaped LIKE.
    /// </summary>
    [QueryFilterType(ElementProperties.IOS_BI_DESCRIPTION)]
    public class BaseImageDescriptionQueryFilter : StringQueryFilter
    {
        public BaseImageDescriptionQueryFilter()
            : base("description", ElementProperties.IOS_BI_DESCRIPTION)
        {
            PageGetter = new BaseImagePageGetter(this);
        }
    }
}
