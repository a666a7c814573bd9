/*
 * Filters base images on the "fileCount" column through the string filter's inherited operators,
 * and sets a BaseImagePageGetter built around this filter.
 */
using Ralsalia.Common;
using NHibernate;
using NHibernate.Criterion;
using Ralsalia.Common.Filter;
using Ralsalia.Server.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.BASE_IMAGE_FILES)]
    public class BaseImageFilesQueryFilter : StringQueryFilter
    {
        public BaseImageFilesQueryFilter()
            : base("fileCount", ElementProperties.BASE_IMAGE_FILES)
        {
            PageGetter = new BaseImagePageGetter(this);
        }
    }
}
