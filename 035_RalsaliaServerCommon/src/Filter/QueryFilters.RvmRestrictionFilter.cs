/*
 * Declares the filters for RVM restriction records, one per field, each tagged with the
 * ElementProperties value its constructor passes on and paging through a new
 * RvmRestrictionPageGetter built around the filter. The allow switches, requirePasswordChange and
 * showWarningMsg use the boolean base. serverPolling, instanceCount, cacheLifetime and
 * warningMsgTime use the numeric base, and serverPollingUnits uses the enum base. The rest are
 * string filters. Field names are passed exactly as written, including their case.
 */
using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.RVM_RESTRICTION_ALLOW_FILE_COPY_OPERATIONS)]
    public class RvmRestrictionAllowFileCopyQueryFilter : BoolQueryFilter
    {
        public RvmRestrictionAllowFileCopyQueryFilter() : base("allowFileCopyOperations", ElementProperties.RVM_RESTRICTION_ALLOW_FILE_COPY_OPERATIONS) { PageGetter = new RvmRestrictionPageGetter(this); }
    }

    /// <summary>
    /// The property name has no ALLOW in it, but the field is allowOptimizeCpuAndMemory and the
    /// class name follows the field.
    /// </summary>
    [QueryFilterType(ElementProperties.RVM_RESTRICTION_OPTIMIZE_CPU_AND_MEMORY)]
    public class RvmRestrictionAllowOptimizeCpuAndMemoryQueryFilter : BoolQueryFilter
    {
        public RvmRestrictionAllowOptimizeCpuAndMemoryQueryFilter() : base("allowOptimizeCpuAndMemory", ElementProperties.RVM_RESTRICTION_OPTIMIZE_CPU_AND_MEMORY) { PageGetter = new RvmRestrictionPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.RVM_RESTRICTION_ALLOW_VIRTUAL_SWITCH)]
    public class RvmRestrictionAllowVirtualSwitchQueryFilter : BoolQueryFilter
    {
        public RvmRestrictionAllowVirtualSwitchQueryFilter() : base("allowVirtualSwitch", ElementProperties.RVM_RESTRICTION_ALLOW_VIRTUAL_SWITCH) { PageGetter = new RvmRestrictionPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.RVM_RESTRICTION_ALLOW_FILE_DRAG_DROP_OPERATIONS)]
    public class RvmRestrictionAllowFileDragDropQueryFilter : BoolQueryFilter
    {
        public RvmRestrictionAllowFileDragDropQueryFilter() : base("allowFileDragDropOperations", ElementProperties.RVM_RESTRICTION_ALLOW_FILE_DRAG_DROP_OPERATIONS) { PageGetter = new RvmRestrictionPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.RVM_RESTRICTION_ALLOW_MULTIPLE_INSTANCES)]
    public class RvmRestrictionAllowMultipleInstancesFilter : BoolQueryFilter
    {
        public RvmRestrictionAllowMultipleInstancesFilter() : base("allowMultipleInstances", ElementProperties.RVM_RESTRICTION_ALLOW_MULTIPLE_INSTANCES) { PageGetter = new RvmRestrictionPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.RVM_RESTRICTION_REQUIRE_PASSWORD_CHANGE)]
    public class RvmRestrictionRequirePasswordChangeQueryFilter : BoolQueryFilter
    {
        public RvmRestrictionRequirePasswordChangeQueryFilter() : base("requirePasswordChange", ElementProperties.RVM_RESTRICTION_REQUIRE_PASSWORD_CHANGE) { PageGetter = new RvmRestrictionPageGetter(this); }
    }

    /// <summary>
    /// serverPolling holds only the number; its unit is a separate field with its own enum filter,
    /// so a numeric condition here compares raw numbers whatever unit each row uses.
    /// </summary>
    [QueryFilterType(ElementProperties.RVM_RESTRICTION_SERVER_POLLING)]
    public class RvmRestrictionServerPollingQueryFilter : NumericQueryFilter
    {
        public RvmRestrictionServerPollingQueryFilter() : base("serverPolling", ElementProperties.RVM_RESTRICTION_SERVER_POLLING) { PageGetter = new RvmRestrictionPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.RVM_RESTRICTION_SERVER_POLLING_UNITS)]
    public class RvmRestrictionServerPollingUnitsQueryFilter : EnumQueryFilter
    {
        public RvmRestrictionServerPollingUnitsQueryFilter() : base("serverPollingUnits", ElementProperties.RVM_RESTRICTION_SERVER_POLLING_UNITS) { PageGetter = new RvmRestrictionPageGetter(this); }
    }

    /// <summary>
    /// Searching by number of VMs goes through the instanceCount field, not a field named after the
    /// property.
    /// </summary>
    [QueryFilterType(ElementProperties.RVM_RESTRICTION_NUM_VMS)]
    public class RvmRestrictionNumVmsQueryFilter : NumericQueryFilter
    {
        public RvmRestrictionNumVmsQueryFilter() : base("instanceCount", ElementProperties.RVM_RESTRICTION_NUM_VMS) { PageGetter = new RvmRestrictionPageGetter(this); }
    }

    /// <summary>
    /// serverUrl is compared as text like the other string fields; there is no URL parsing in this
    /// class.
    /// </summary>
    [QueryFilterType(ElementProperties.RVM_RESTRICTION_SERVER_URL)]
    public class RvmRestrictionServerUrlQueryFilter : StringQueryFilter
    {
        public RvmRestrictionServerUrlQueryFilter() : base("serverUrl", ElementProperties.RVM_RESTRICTION_SERVER_URL) { PageGetter = new RvmRestrictionPageGetter(this); }
    }

    /// <summary>
    /// cacheLifetime is matched as a plain number, with no unit field paired with it here.
    /// </summary>
    [QueryFilterType(ElementProperties.RVM_RESTRICTION_CACHE_LIFETIME)]
    public class RvmRestrictionCacheLifetimeQueryFilter : NumericQueryFilter
    {
        public RvmRestrictionCacheLifetimeQueryFilter() : base("cacheLifetime", ElementProperties.RVM_RESTRICTION_CACHE_LIFETIME) { PageGetter = new RvmRestrictionPageGetter(this); }
    }

    /// <summary>
    /// restrictionPassword and passwordSalt are plain string filters, so a condition compares the
    /// stored text as it is, with no hashing or salting done in these classes.
    /// </summary>
    [QueryFilterType(ElementProperties.RVM_RESTRICTION_RESTRICTION_PASSWORD)]
    public class RvmRestrictionRestrictionPasswordQueryFilter : StringQueryFilter
    {
        public RvmRestrictionRestrictionPasswordQueryFilter() : base("restrictionPassword", ElementProperties.RVM_RESTRICTION_RESTRICTION_PASSWORD) { PageGetter = new RvmRestrictionPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.RVM_RESTRICTION_PASSWORD_SALT)]
    public class RvmRestrictionPasswordSaltQueryFilter : StringQueryFilter
    {
        public RvmRestrictionPasswordSaltQueryFilter() : base("passwordSalt", ElementProperties.RVM_RESTRICTION_PASSWORD_SALT) { PageGetter = new RvmRestrictionPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.RVM_RESTRICTION_EXPIRATION_MESSAGE)]
    public class RvmRestrictionExpirationMsgQueryFilter : StringQueryFilter
    {
        public RvmRestrictionExpirationMsgQueryFilter() : base("ExpirationMsg", ElementProperties.RVM_RESTRICTION_EXPIRATION_MESSAGE) { PageGetter = new RvmRestrictionPageGetter(this); }
    }

    /// <summary>
    /// showWarningMsg, warningMsgText and warningMsgTime describe one warning through three fields,
    /// each with its own filter and base: boolean, string and numeric. Finding rows that show a
    /// given text takes two filters, one per field.
    /// </summary>
    [QueryFilterType(ElementProperties.RVM_RESTRICTION_SHOW_WARNING_MESSAGE)]
    public class RvmRestrictionShowWarningMsgQueryFilter : BoolQueryFilter
    {
        public RvmRestrictionShowWarningMsgQueryFilter() : base("showWarningMsg", ElementProperties.RVM_RESTRICTION_SHOW_WARNING_MESSAGE) { PageGetter = new RvmRestrictionPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.RVM_RESTRICTION_WARNING_MESSAGE_TEXT)]
    public class RvmRestrictionWarningMsgTextQueryFilter : StringQueryFilter
    {
        public RvmRestrictionWarningMsgTextQueryFilter() : base("warningMsgText", ElementProperties.RVM_RESTRICTION_WARNING_MESSAGE_TEXT) { PageGetter = new RvmRestrictionPageGetter(this); }
    }

    /// <summary>
    /// Like cacheLifetime, warningMsgTime is a bare number with no unit field, unlike
    /// serverPolling.
    /// </summary>
    [QueryFilterType(ElementProperties.RVM_RESTRICTION_WARNING_MESSAGE_TIME)]
    public class RvmRestrictionWarningMsgTimeQueryFilter : NumericQueryFilter
    {
        public RvmRestrictionWarningMsgTimeQueryFilter() :
            base("warningMsgTime", ElementProperties.RVM_RESTRICTION_WARNING_MESSAGE_TIME)
        { PageGetter = new RvmRestrictionPageGetter(this); }
    }

    /// <summary>
    /// version is matched as text, so any ordering comparison the string base offers follows string
    /// order rather than numeric order: "10" sorts before "9".
    /// </summary>
    [QueryFilterType(ElementProperties.RVM_RESTRICTION_VERSION)]
    public class RvmRestrictionVersionQueryFilter : StringQueryFilter
    {
        public RvmRestrictionVersionQueryFilter() : base("version", ElementProperties.RVM_RESTRICTION_VERSION) { PageGetter = new RvmRestrictionPageGetter(this); }
    }

    /// <summary>
    /// Goes through the string base like version, so the same text comparison applies to its
    /// values.
    /// </summary>
    [QueryFilterType(ElementProperties.RVM_RESTRICTION_ENTITLEMENT_COUNT)]
    public class RvmRestrictionEntitlementCountQueryFilter : StringQueryFilter
    {
        public RvmRestrictionEntitlementCountQueryFilter() : base("entitlementCount", ElementProperties.RVM_RESTRICTION_ENTITLEMENT_COUNT) { PageGetter = new RvmRestrictionPageGetter(this); }
    }
}
