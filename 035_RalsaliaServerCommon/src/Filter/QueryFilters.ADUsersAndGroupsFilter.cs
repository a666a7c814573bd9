/*
 * Declares six query filters over the Active Directory users-and-groups data, one per field: id
 * uses the numeric base, name, username and sid use the string base, and isGroup and obsolete use
 * the boolean base. Each class carries the same ElementProperties value in its attribute and in
 * its base call. Each constructor then sets PageGetter to a new ADUsersAndGroupsPageGetter built
 * around the filter, so the filter and its getter refer to each other.
 */
using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.ACTIVE_DIRECTORY_USERS_AND_GROUPS_ID)]
    public class ADUsersAndGroupsIdQueryFilter : NumericQueryFilter
    {
        /// <summary>
        /// PageGetter is set in the constructor body, after the base constructor has stored the
        /// field name and property, so the getter receives an already configured filter.
        /// </summary>
        public ADUsersAndGroupsIdQueryFilter() : base("id", ElementProperties.ACTIVE_DIRECTORY_USERS_AND_GROUPS_ID) { PageGetter = new ADUsersAndGroupsPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ACTIVE_DIRECTORY_USERS_AND_GROUPS_NAME)]
    public class ADUsersAndGroupsNameQueryFilter : StringQueryFilter
    {
        public ADUsersAndGroupsNameQueryFilter() : base("name", ElementProperties.ACTIVE_DIRECTORY_USERS_AND_GROUPS_NAME) { PageGetter = new ADUsersAndGroupsPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ACTIVE_DIRECTORY_USERS_AND_GROUPS_USERNAME)]
    public class ADUsersAndGroupsUserNameQueryFilter : StringQueryFilter
    {
        public ADUsersAndGroupsUserNameQueryFilter() : base("username", ElementProperties.ACTIVE_DIRECTORY_USERS_AND_GROUPS_USERNAME) { PageGetter = new ADUsersAndGroupsPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ACTIVE_DIRECTORY_USERS_AND_GROUPS_SID)]
    public class ADUsersAndGroupsSidQueryFilter : StringQueryFilter
    {
        public ADUsersAndGroupsSidQueryFilter() : base("sid", ElementProperties.ACTIVE_DIRECTORY_USERS_AND_GROUPS_SID) { PageGetter = new ADUsersAndGroupsPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ACTIVE_DIRECTORY_USERS_AND_GROUPS_IS_GROUP)]
    public class ADUsersAndGroupsIsGroupQueryFilter : BoolQueryFilter
    {
        public ADUsersAndGroupsIsGroupQueryFilter() : base("isGroup", ElementProperties.ACTIVE_DIRECTORY_USERS_AND_GROUPS_IS_GROUP) { PageGetter = new ADUsersAndGroupsPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ACTIVE_DIRECTORY_USERS_AND_GROUPS_OBSOLETE)]
    public class ADUsersAndGroupsObsoleteQueryFilter : BoolQueryFilter
    {
        public ADUsersAndGroupsObsoleteQueryFilter() : base("obsolete", ElementProperties.ACTIVE_DIRECTORY_USERS_AND_GROUPS_OBSOLETE) { PageGetter = new ADUsersAndGroupsPageGetter(this); }
    }
}
