using Ralsalia.Common;
using Ralsalia.Common.Filter;

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Every filter here pages restriction records through RvmRestrictionPageGetter. The first base
    /// argument must match the mapped property name exactly, because NHibernate property names are
    /// case-sensitive.
    /// </summary>
    [QueryFilterType(ElementProperties.ElementRvmRestrictionAllowFileCopy)]
    public class RvmRestrictionAllowFileCopyQueryFilter : BoolQueryFilter
    {
        public RvmRestrictionAllowFileCopyQueryFilter() : base("allowFileCopyOperations", ElementProperties.ElementRvmRestrictionAllowFileCopy) { PageGetter = new RvmRestrictionPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ElementRvmRestrictionAllowOptimizeCpuAndMemory)]
    public class RvmRestrictionAllowOptimizeCpuAndMemoryQueryFilter : BoolQueryFilter
    {
        public RvmRestrictionAllowOptimizeCpuAndMemoryQueryFilter() : base("allowOptimizeCpuAndMemory", ElementProperties.ElementRvmRestrictionAllowOptimizeCpuAndMemory) { PageGetter = new RvmRestrictionPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ElementRvmRestrictionAllowVirtualSwitch)]
    public class RvmRestrictionAllowVirtualSwitchQueryFilter : BoolQueryFilter
    {
        public RvmRestrictionAllowVirtualSwitchQueryFilter() : base("allowVirtualSwitch", ElementProperties.ElementRvmRestrictionAllowVirtualSwitch) { PageGetter = new RvmRestrictionPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ElementRvmRestrictionAllowFileDragDrop)]
    public class RvmRestrictionAllowFileDragDropQueryFilter : BoolQueryFilter
    {
        public RvmRestrictionAllowFileDragDropQueryFilter() : base("allowFileDragDropOperations", ElementProperties.ElementRvmRestrictionAllowFileDragDrop) { PageGetter = new RvmRestrictionPageGetter(this); }
    }

    /// <summary>
    /// This class lacks the "Query" infix of its neighbours. The attribute, not the class name,
    /// ties it to its console property.
    /// </summary>
    [QueryFilterType(ElementProperties.ElementRvmRestrictionAllowMultipleInstances)]
    public class RvmRestrictionAllowMultipleInstancesFilter : BoolQueryFilter
    {
        public RvmRestrictionAllowMultipleInstancesFilter() : base("allowMultipleInstances", ElementProperties.ElementRvmRestrictionAllowMultipleInstances) { PageGetter = new RvmRestrictionPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ElementRvmRestrictionRequirePasswordChange)]
    public class RvmRestrictionRequirePasswordChangeQueryFilter : BoolQueryFilter
    {
        public RvmRestrictionRequirePasswordChangeQueryFilter() : base("requirePasswordChange", ElementProperties.ElementRvmRestrictionRequirePasswordChange) { PageGetter = new RvmRestrictionPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ElementRvmRestrictionServerPolling)]
    public class RvmRestrictionServerPollingQueryFilter : NumericQueryFilter
    {
        public RvmRestrictionServerPollingQueryFilter() : base("serverPolling", ElementProperties.ElementRvmRestrictionServerPolling) { PageGetter = new RvmRestrictionPageGetter(this); }
    }

    /// <summary>
    /// serverPolling and serverPollingUnits are separate fields filtered independently. A count
    /// filter matches the number alone, whatever unit is stored: a count of 5 matches 5 in any
    /// unit.
    /// </summary>
    [QueryFilterType(ElementProperties.ElementRvmRestrictionServerPollingUnits)]
    public class RvmRestrictionServerPollingUnitsQueryFilter : EnumQueryFilter
    {
        public RvmRestrictionServerPollingUnitsQueryFilter() : base("serverPollingUnits", ElementProperties.ElementRvmRestrictionServerPollingUnits) { PageGetter = new RvmRestrictionPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ElementRvmRestrictionNumVms)]
    public class RvmRestrictionNumVmsQueryFilter : NumericQueryFilter
    {
        /// <summary>
        /// The console property is called NumVms, but the field it filters is "instanceCount".
        /// Console names and field names need not agree.
        /// </summary>
        public RvmRestrictionNumVmsQueryFilter() : base("instanceCount", ElementProperties.ElementRvmRestrictionNumVms) { PageGetter = new RvmRestrictionPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ElementRvmRestrictionServerUrl)]
    public class RvmRestrictionServerUrlQueryFilter : StringQueryFilter
    {
        public RvmRestrictionServerUrlQueryFilter() : base("serverUrl", ElementProperties.ElementRvmRestrictionServerUrl) { PageGetter = new RvmRestrictionPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ElementRvmRestrictionCacheLifetime)]
    public class RvmRestrictionCacheLifetimeQueryFilter : NumericQueryFilter
    {
        public RvmRestrictionCacheLifetimeQueryFilter() : base("cacheLifetime", ElementProperties.ElementRvmRestrictionCacheLifetime) { PageGetter = new RvmRestrictionPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ElementRvmRestrictionRestrictionPassword)]
    public class RvmRestrictionRestrictionPasswordQueryFilter : StringQueryFilter
    {
        public RvmRestrictionRestrictionPasswordQueryFilter() : base("restrictionPassword", ElementProperties.ElementRvmRestrictionRestrictionPassword) { PageGetter = new RvmRestrictionPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ElementRvmRestrictionPasswordSalt)]
    public class RvmRestrictionPasswordSaltQueryFilter : StringQueryFilter
    {
        public RvmRestrictionPasswordSaltQueryFilter() : base("passwordSalt", ElementProperties.ElementRvmRestrictionPasswordSalt) { PageGetter = new RvmRestrictionPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ElementRvmRestrictionExpirationMsg)]
    public class RvmRestrictionExpirationMsgQueryFilter : StringQueryFilter
    {
        /// <summary>
        /// "ExpirationMsg" starts with a capital, unlike the other paths here. Lower-casing it to
        /// match its neighbours would stop it resolving unless the mapping changes too.
        /// </summary>
        public RvmRestrictionExpirationMsgQueryFilter() : base("ExpirationMsg", ElementProperties.ElementRvmRestrictionExpirationMsg) { PageGetter = new RvmRestrictionPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ElementRvmRestrictionShowWarningMsg)]
    public class RvmRestrictionShowWarningMsgQueryFilter : BoolQueryFilter
    {
        public RvmRestrictionShowWarningMsgQueryFilter() : base("showWarningMsg", ElementProperties.ElementRvmRestrictionShowWarningMsg) { PageGetter = new RvmRestrictionPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ElementRvmRestrictionWarningMsgText)]
    public class RvmRestrictionWarningMsgTextQueryFilter : StringQueryFilter
    {
        public RvmRestrictionWarningMsgTextQueryFilter() : base("warningMsgText", ElementProperties.ElementRvmRestrictionWarningMsgText) { PageGetter = new RvmRestrictionPageGetter(this); }
    }

    /// <summary>
    /// warningMsgTime is filtered on its own. It is not combined with showWarningMsg, so a match
    /// says nothing about whether the warning is enabled.
    /// </summary>
    [QueryFilterType(ElementProperties.ElementRvmRestrictionWarningMsgTime)]
    public class RvmRestrictionWarningMsgTimeQueryFilter : NumericQueryFilter
    {
        public RvmRestrictionWarningMsgTimeQueryFilter() :
            base("warningMsgTime", ElementProperties.ElementRvmRestrictionWarningMsgTime)
        { PageGetter = new RvmRestrictionPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ElementRvmRestrictionVersion)]
    public class RvmRestrictionVersionQueryFilter : StringQueryFilter
    {
        public RvmRestrictionVersionQueryFilter() : base("version", ElementProperties.ElementRvmRestrictionVersion) { PageGetter = new RvmRestrictionPageGetter(this); }
    }

    [QueryFilterType(ElementProperties.ElementRvmRestrictionEntitlementCount)]
    public class RvmRestrictionEntitlementCountQueryFilter : StringQueryFilter
    {
        public RvmRestrictionEntitlementCountQueryFilter() : base("entitlementCount", ElementProperties.ElementRvmRestrictionEntitlementCount) { PageGetter = new RvmRestrictionPageGetter(this); }
    }
}
