using Ralsalia.Server.Common.QueryProviders;
using Ralsalia.Common;

namespace Ralsalia.Server.Common.Filter
{
    #region RvmRestriction query filters

    [QueryFilterType(ElementProperties.RvmRestrictionId)]
    public class RvmRestrictionIdQueryFilter : NumericQueryFilter
    {
        /// <summary>
        /// Every restriction filter pages through RvmRestrictionPageGetter. A new restriction
        /// column must construct the same getter to page the restriction list.
        /// </summary>
        public RvmRestrictionIdQueryFilter() : base("id", ElementProperties.RvmRestrictionId)
        {
            PageGetter = new RvmRestrictionPageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RvmRestrictionGuid)]
    public class RvmRestrictionGuidQueryFilter : StringQueryFilter
    {
        /// <summary>
        /// The guid is matched as text, separately from the numeric id.
        /// </summary>
        public RvmRestrictionGuidQueryFilter() : base("guid", ElementProperties.RvmRestrictionGuid)
        {
            PageGetter = new RvmRestrictionPageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RvmRestrictionName)]
    public class RvmRestrictionNameQueryFilter : StringQueryFilter
    {
        /// <summary>
        /// The name and description are matched as text against the restriction's own fields.
        /// </summary>
        public RvmRestrictionNameQueryFilter() : base("name", ElementProperties.RvmRestrictionName)
        {
            PageGetter = new RvmRestrictionPageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RvmRestrictionDescription)]
    public class RvmRestrictionDescriptionQueryFilter : StringQueryFilter
    {
        public RvmRestrictionDescriptionQueryFilter() : base("description", ElementProperties.RvmRestrictionDescription)
        {
            PageGetter = new RvmRestrictionPageGetter(this);
        }
    }
    
    [QueryFilterType(ElementProperties.RvmRestrictionExpirationDate)]
    public class RvmRestrictionExpirationDateQueryFilter : DateTimeQueryFilter
    {
        /// <summary>
        /// The expiration and activation dates are separate fields, both compared as dates.
        /// </summary>
        public RvmRestrictionExpirationDateQueryFilter() : base("expirationDate", ElementProperties.RvmRestrictionExpirationDate)
        {
            PageGetter = new RvmRestrictionPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.RvmRestrictionActivationDate)]
    public class RvmRestrictionActivationDateQueryFilter : DateTimeQueryFilter
    {
        public RvmRestrictionActivationDateQueryFilter() : base("activationDate", ElementProperties.RvmRestrictionActivationDate)
        {
            PageGetter = new RvmRestrictionPageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RvmRestrictionUsbPorts)]
    public class RvmRestrictionUsbPortsQueryFilter : NumericQueryFilter
    {
        /// <summary>
        /// The USB port count is filtered as a number. The instance filters use the same field
        /// name, "usbPorts", but page a different list.
        /// </summary>
        public RvmRestrictionUsbPortsQueryFilter() : base("usbPorts", ElementProperties.RvmRestrictionUsbPorts)
        {
            PageGetter = new RvmRestrictionPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.RvmRestrictionConnectionType)]
    public class RvmRestrictionConnectionTypeQueryFilter : NumericQueryFilter
    {
        /// <summary>
        /// The connection type is filtered as a number, not through EnumQueryFilter.
        /// </summary>
        public RvmRestrictionConnectionTypeQueryFilter() : base("connectionType", ElementProperties.RvmRestrictionConnectionType)
        {
            PageGetter = new RvmRestrictionPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.RvmRestrictionAllowSharedFoldersSetting)]
    public class RvmRestrictionAllowSharedFoldersSettingQueryFilter : BoolQueryFilter
    {
        /// <summary>
        /// The shared folders setting is a flag. The instance filters use the same field name, but
        /// their page getter differs.
        /// </summary>
        public RvmRestrictionAllowSharedFoldersSettingQueryFilter() : base("allowSharedFoldersSetting", ElementProperties.RvmRestrictionAllowSharedFoldersSetting)
        {
            PageGetter = new RvmRestrictionPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.RvmRestrictionAllowChangeMemoryAndCpuSettings)]
    public class RvmRestrictionAllowChangeMemoryAndCpuSettingsQueryFilter : BoolQueryFilter
    {
        /// <summary>
        /// The setting that allows changing memory and CPU is a single flag covering both.
        /// </summary>
        public RvmRestrictionAllowChangeMemoryAndCpuSettingsQueryFilter() : base("allowChangeMemoryAndCpuSettings", ElementProperties.RvmRestrictionAllowChangeMemoryAndCpuSettings)
        {
            PageGetter = new RvmRestrictionPageGetter(this);
        }
    }
    #endregion
}
