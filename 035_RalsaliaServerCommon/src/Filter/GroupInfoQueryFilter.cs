using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Server.Common.Core;
using Ralsalia.Server.Common.PageGetter;

namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.GroupIdQueryFilter)]
    public class GroupIdQueryFilter : NumericQueryFilter
    {
        #region c-tor
        /// <summary>
        /// Both group filters page through DomainGroupPageGetter, so they apply to the same domain
        /// group list.
        /// </summary>
        public GroupIdQueryFilter()
            : base("id", ElementProperties.GroupIdQueryFilter)
        {
            PageGetter = new DomainGroupPageGetter(this);
        } 
        #endregion
    }

    [QueryFilterType(ElementProperties.GroupNameQueryFilter)]
    public class GroupNameQueryFilter : StringQueryFilter
    {
        #region c-tor
        public GroupNameQueryFilter()
            : base("name", ElementProperties.GroupNameQueryFilter)
        {
            PageGetter = new DomainGroupPageGetter(this);
        }
        #endregion
    }
}
