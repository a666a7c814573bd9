using Ralsalia.Common;
using NHibernate;
using NHibernate.Criterion;
using Ralsalia.Common.Filter;
using Ralsalia.Server.Common.Filter;
using Ralsalia.Management.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// fileCount is handled by the string base, so substring operators apply LIKE to it.
    /// </summary>
    [QueryFilterType(ElementProperties.IOS_BI_FILES_COUNT)]
    public class BaseImageFilesQueryFilter : StringQueryFilter
    {
        public BaseImageFilesQueryFilter()
            : base("fileCount", ElementProperties.IOS_BI_FILES_COUNT)
        {
            PageGetter = new BaseImagePageGetter(this);
        }
    }
}
