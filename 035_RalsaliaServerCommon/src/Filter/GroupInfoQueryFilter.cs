/*
 * Maps the domain group id and name columns to numeric and string query filters on "id" and
 * "name". Both attach a DomainGroupPageGetter built from the new filter.
 */
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Server.Common.PageGetter;

namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.GROUP_ID)]
    public class GroupIdQueryFilter : NumericQueryFilter
    {
        #region c-tor
        public GroupIdQueryFilter()
            : base("id", ElementProperties.GROUP_ID)
        {
            PageGetter = new DomainGroupPageGetter(this);
        } 
        #endregion
    }

    [QueryFilterType(ElementProperties.GROUP_NAME)]
    public class GroupNameQueryFilter : StringQueryFilter
    {
        #region c-tor
        public GroupNameQueryFilter()
            : base("name", ElementProperties.GROUP_NAME)
        {
            PageGetter = new DomainGroupPageGetter(this);
        }
        #endregion
    }
}
