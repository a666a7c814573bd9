using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Management.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Text filter on the base image name. Substring operators use escaped LIKE.
    /// </summary>
    [QueryFilterType(ElementProperties.IOS_BI_NAME)]
    public class BaseImageNameQueryFilter : StringQueryFilter
    {
        public BaseImageNameQueryFilter()
            : base("name", ElementProperties.IOS_BI_NAME)
        {
            PageGetter = new BaseImagePageGetter(this);
        }
    }
}
