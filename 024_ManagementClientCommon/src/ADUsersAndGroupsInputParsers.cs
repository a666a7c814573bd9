using Ralsalia.Common;

namespace Management.ClientCommon
{
    /// <summary>
    /// The id is a long, like other item ids in this console.
    /// </summary>
    [InputParserType(ElementProperties.ADUsersAndGroupsId)]
    public class ADUsersAndGroupsIdInputParser : NumericLongInputParser { }

    [InputParserType(ElementProperties.ADUsersAndGroupsName)]
    public class ADUsersAndGroupsNameInputParser : StringInputParser { }

    [InputParserType(ElementProperties.ADUsersAndGroupsUserName)]
    public class ADUsersAndGroupsUserNameInputParser : StringInputParser { }

    /// <summary>
    /// The security identifier is kept as a string and not parsed further.
    /// </summary>
    [InputParserType(ElementProperties.ADUsersAndGroupsSid)]
    public class ADUsersAndGroupsSidInputParser : StringInputParser { }

    /// <summary>
    /// A single flag tells whether the entry is a group or a user.
    /// </summary>
    [InputParserType(ElementProperties.ADUsersAndGroupsIsGroup)]
    public class ADUsersAndGroupsIsGroupInputParser : BoolInputParser { }

    [InputParserType(ElementProperties.ADUsersAndGroupsObsolete)]
    public class ADUsersAndGroupsObsoleteInputParser : BoolInputParser { }
}
