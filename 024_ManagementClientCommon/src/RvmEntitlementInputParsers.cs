/*
 * Maps the properties of an RVM entitlement to input parsers, including the restriction and source
 * VM it refers to. Each class is an empty subclass: its InputParserType attribute supplies the
 * ElementProperties key, and its base class supplies the parsing.
 */
using Ralsalia.Common;
using Ralsalia.Common.Resources.DisplayEnums;

namespace Management.ClientCommon
{
    [InputParserType(ElementProperties.RVM_ENTITLEMENT_ID)]
    public class RvmEntitlementIdInputParser : NumericLongInputParser { }

    [InputParserType(ElementProperties.RVM_ENTITLEMENT_GUID)]
    public class RvmEntitlementGuidInputParser : StringInputParser { }

    [InputParserType(ElementProperties.RVM_ENTITLEMENT_NAME)]
    public class RvmEntitlementNameInputParser : StringInputParser { }

    [InputParserType(ElementProperties.RVM_ENTITLEMENT_DOWNLOAD_URL)]
    public class RvmEntitlementDownloadUrlInputParser : StringInputParser { }

    /// <summary>
    /// The restriction ID, name and expiration date use the same bases as
    /// RvmRestrictionIdInputParser, RvmRestrictionNameInputParser and
    /// RvmRestrictionExpriationDateInputParser, so these values parse alike under either set of
    /// keys.
    /// </summary>
    [InputParserType(ElementProperties.RVM_ENTITLEMENT_RESTRICTION_ID)]
    public class RvmEntitlementRestricationIdInputParser : NumericLongInputParser { }

    /// <summary>
    /// Source VM ID, name, description and URL follow the same pattern as the RvmSourceVm parsers:
    /// NumericLongInputParser for the ID and StringInputParser for the others.
    /// </summary>
    [InputParserType(ElementProperties.RVM_ENTITLEMENT_SOURCE_VM_ID)]
    public class RvmEntitlementSourceVmIdInputParser : NumericLongInputParser { }

    [InputParserType(ElementProperties.RVM_ENTITLEMENT_SOURCE_VM_NAME)]
    public class RvmEntitlementSourceVmNameInputParser : StringInputParser { }

    [InputParserType(ElementProperties.RVM_ENTITLEMENT_RESTRICTION_NAME)]
    public class RvmEntitlementRestrictionNameInputParser : StringInputParser { }

    [InputParserType(ElementProperties.RVM_ENTITLEMENT_RESTRICTION_EXPIRATION_DATE)]
    public class RvmEntitlementRestrictionExperationDateInputParser : DateInputParser { }

    /// <summary>
    /// The upload policy ID and the base image ID both derive from NumericLongInputParser, like the
    /// entitlement's own ID.
    /// </summary>
    [InputParserType(ElementProperties.RVM_ENTITLEMENT_UPLOAD_POLICY_ID)]
    public class RvmEntitlementUploadPolicyIdInputParser : NumericLongInputParser { }

    [InputParserType(ElementProperties.RVM_ENTITLEMENT_BASE_IMAGE_ID)]
    public class RvmEntitlementBaseImageIdInputParser : NumericLongInputParser { }

    [InputParserType(ElementProperties.RVM_ENTITLEMENT_SOURCE_VM_DESCRIPTION)]
    public class RvmEntitlementSourceVmDescriptionInputParser : StringInputParser { }

    [InputParserType(ElementProperties.RVM_ENTITLEMENT_SOURCE_VM_URL)]
    public class RvmEntitlementSourceVmUrlInputParser : StringInputParser { }
}
