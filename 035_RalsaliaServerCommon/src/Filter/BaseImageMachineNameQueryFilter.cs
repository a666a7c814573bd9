using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Management.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Text filter on machineName. Substring operators use escaped LIKE.
    /// </summary>
    [QueryFilterType(ElementProperties.IOS_BI_MACHINE_NAME)]
    public class BaseImageMachineNameQueryFilter : StringQueryFilter
    {
        public BaseImageMachineNameQueryFilter()
            : base("machineName", ElementProperties.IOS_BI_MACHINE_NAME)
        {
            PageGetter = new BaseImagePageGetter(this);
        }
    }
}
