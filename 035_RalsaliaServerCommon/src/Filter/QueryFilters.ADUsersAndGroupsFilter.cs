using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Users and groups share one entity and are told apart by isGroup. All six filters page
    /// through ADUsersAndGroupsPageGetter.
    /// </summary>
    [QueryFilterType(ElementProperties.ElementADUsersAndGroupId)]
    public class ADUsersAndGroupsIdQueryFilter : NumericQueryFilter
    {
        public ADUsersAndGroupsIdQueryFilter() : base("id", ElementProperties.ElementADUsersAndGroupId) { PageGetter = new ADUsersAndGroupsPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ElementADUsersAndGroupName)]
    public class ADUsersAndGroupsNameQueryFilter : StringQueryFilter
    {
        public ADUsersAndGroupsNameQueryFilter() : base("name", ElementProperties.ElementADUsersAndGroupName) { PageGetter = new ADUsersAndGroupsPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ElementADUsersAndGroupUserName)]
    public class ADUsersAndGroupsUserNameQueryFilter : StringQueryFilter
    {
        public ADUsersAndGroupsUserNameQueryFilter() : base("username", ElementProperties.ElementADUsersAndGroupUserName) { PageGetter = new ADUsersAndGroupsPageGetter(this); }
    }

    /// <summary>
    /// The sid is compared as a string, so a match depends on the exact stored text form.
    /// </summary>
    [QueryFilterType(ElementProperties.ElementADUsersAndGroupSid)]
    public class ADUsersAndGroupsSidQueryFilter : StringQueryFilter
    {
        public ADUsersAndGroupsSidQueryFilter() : base("sid", ElementProperties.ElementADUsersAndGroupSid) { PageGetter = new ADUsersAndGroupsPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ElementADUsersAndGroupIsGroup)]
    public class ADUsersAndGroupsIsGroupQueryFilter : BoolQueryFilter
    {
        public ADUsersAndGroupsIsGroupQueryFilter() : base("isGroup", ElementProperties.ElementADUsersAndGroupIsGroup) { PageGetter = new ADUsersAndGroupsPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ElementADUsersAndGroupObsolete)]
    public class ADUsersAndGroupsObsoleteQueryFilter : BoolQueryFilter
    {
        public ADUsersAndGroupsObsoleteQueryFilter() : base("obsolete", ElementProperties.ElementADUsersAndGroupObsolete) { PageGetter = new ADUsersAndGroupsPageGetter(this); }
    }
}
