/*
 * Binds each Active Directory users-and-groups element property to an input parser through the
 * InputParserType attribute. Every class here has an empty body, so all of its parsing comes from
 * the base parser it picks.
 */
using Ralsalia.Common;

namespace Management.ClientCommon
{
    [InputParserType(ElementProperties.ACTIVE_DIRECTORY_USERS_AND_GROUPS_ID)]
    public class ADUsersAndGroupsIdInputParser : NumericLongInputParser { }

    [InputParserType(ElementProperties.ACTIVE_DIRECTORY_USERS_AND_GROUPS_NAME)]
    public class ADUsersAndGroupsNameInputParser : StringInputParser { }

    [InputParserType(ElementProperties.ACTIVE_DIRECTORY_USERS_AND_GROUPS_USERNAME)]
    public class ADUsersAndGroupsUserNameInputParser : StringInputParser { }

    [InputParserType(ElementProperties.ACTIVE_DIRECTORY_USERS_AND_GROUPS_SID)]
    public class ADUsersAndGroupsSidInputParser : StringInputParser { }

    /// <summary>
    /// The group flag and the obsolete flag both derive from BoolInputParser, while name, user name
    /// and SID use StringInputParser.
    /// </summary>
    [InputParserType(ElementProperties.ACTIVE_DIRECTORY_USERS_AND_GROUPS_IS_GROUP)]
    public class ADUsersAndGroupsIsGroupInputParser : BoolInputParser { }

    [InputParserType(ElementProperties.ACTIVE_DIRECTORY_USERS_AND_GROUPS_OBSOLETE)]
    public class ADUsersAndGroupsObsoleteInputParser : BoolInputParser { }
}
