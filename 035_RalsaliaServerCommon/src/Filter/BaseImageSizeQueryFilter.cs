/*
 * Filters base images by "byteCount" from a megabyte value matched as a byte range, so 15.3
 * matches 14.8 MB up to under 15.8 MB.
 */
using Ralsalia.Common;
using NHibernate;
using NHibernate.Criterion;
using Ralsalia.Common.Filter;
using Ralsalia.Server.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.BASE_IMAGE_SIZE)]
    public class BaseImageSizeQueryFilter : SizeMBToBytesQueryFilter
    {
        public BaseImageSizeQueryFilter()
            : base("byteCount", ElementProperties.BASE_IMAGE_SIZE)
        {
            PageGetter = new BaseImagePageGetter(this);
        }
    }
}
