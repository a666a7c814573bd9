using Ralsalia.Common;
using Ralsalia.Common.Resources.DisplayEnums;

namespace Management.ClientCommon
{
    /// <summary>
    /// Ids that point at other items are read as longs, like the ids of the items they refer to.
    /// </summary>
    [InputParserType(ElementProperties.RvmEntitlementId)]
    public class RvmEntitlementIdInputParser : NumericLongInputParser { }

    [InputParserType(ElementProperties.RvmEntitlementGuid)]
    public class RvmEntitlementGuidInputParser : StringInputParser { }

    [InputParserType(ElementProperties.RvmEntitlementName)]
    public class RvmEntitlementNameInputParser : StringInputParser { }

    [InputParserType(ElementProperties.RvmEntitlementDownloadUrl)]
    public class RvmEntitlementDownloadUrlInputParser : StringInputParser { }

    /// <summary>
    /// The misspelled name must match its ElementProperties member.
    /// </summary>
    [InputParserType(ElementProperties.RvmEntitlementRestricationId)]
    public class RvmEntitlementRestricationIdInputParser : NumericLongInputParser { }

    [InputParserType(ElementProperties.RvmEntitlementSourceVmId)]
    public class RvmEntitlementSourceVmIdInputParser : NumericLongInputParser { }

    [InputParserType(ElementProperties.RvmEntitlementSourceVmName)]
    public class RvmEntitlementSourceVmNameInputParser : StringInputParser { }

    [InputParserType(ElementProperties.RvmEntitlementRestrictionName)]
    public class RvmEntitlementRestrictionNameInputParser : StringInputParser { }

    /// <summary>
    /// This spelling also must match its ElementProperties member.
    /// </summary>
    [InputParserType(ElementProperties.RvmEntitlementRestrictionExperationDate)]
    public class RvmEntitlementRestrictionExperationDateInputParser : DateInputParser { }

    /// <summary>
    /// Upload policy and base image ids are longs, consistent with the other item ids.
    /// </summary>
    [InputParserType(ElementProperties.RvmEntitlementUploadPolicyId)]
    public class RvmEntitlementUploadPolicyIdInputParser : NumericLongInputParser { }

    [InputParserType(ElementProperties.RvmEntitlementBaseImageId)]
    public class RvmEntitlementBaseImageIdInputParser : NumericLongInputParser { }

    [InputParserType(ElementProperties.RvmEntitlementSourceVmDescription)]
    public class RvmEntitlementSourceVmDescriptionInputParser : StringInputParser { }

    [InputParserType(ElementProperties.RvmEntitlementSourceVmUrl)]
    public class RvmEntitlementSourceVmUrlInputParser : StringInputParser { }
}
