/*
 * Declares filters for RVM restriction properties. Each class is tagged with an ElementProperties
 * key, passes that same key and a name string to a typed base filter, and then attaches a new
 * RvmRestrictionPageGetter built around itself. All ten classes use that getter type. Several
 * names, such as "usbPorts", "expirationDate" and "connectionType", also appear in the RVM
 * instance filters, where they are paired with RVM_INSTANCE keys.
 */
using Ralsalia.Server.Common.QueryProviders;
using Ralsalia.Common;

namespace Ralsalia.Server.Common.Filter
{
    #region RvmRestriction query filters

    /// <summary>
    /// The attribute key is a compile-time constant and has to stay equal to the key in the base
    /// call.
    /// </summary>
    [QueryFilterType(ElementProperties.RVM_RESTRICTION_ID)]
    public class RvmRestrictionIdQueryFilter : NumericQueryFilter
    {
        public RvmRestrictionIdQueryFilter() : base("id", ElementProperties.RVM_RESTRICTION_ID)
        {
            // This is built after the base constructor has run, so the getter sees a filter whose
            // name and key are already passed on; each instance gets its own getter.
            PageGetter = new RvmRestrictionPageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RVM_RESTRICTION_GUID)]
    public class RvmRestrictionGuidQueryFilter : StringQueryFilter
    {
        /// <summary>
        /// GUID, name and description are all string filters.
        /// </summary>
        public RvmRestrictionGuidQueryFilter() : base("guid", ElementProperties.RVM_RESTRICTION_GUID)
        {
            PageGetter = new RvmRestrictionPageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RVM_RESTRICTION_NAME)]
    public class RvmRestrictionNameQueryFilter : StringQueryFilter
    {
        public RvmRestrictionNameQueryFilter() : base("name", ElementProperties.RVM_RESTRICTION_NAME)
        {
            PageGetter = new RvmRestrictionPageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RVM_RESTRICTION_DESCRIPTION)]
    public class RvmRestrictionDescriptionQueryFilter : StringQueryFilter
    {
        public RvmRestrictionDescriptionQueryFilter() : base("description", ElementProperties.RVM_RESTRICTION_DESCRIPTION)
        {
            PageGetter = new RvmRestrictionPageGetter(this);
        }
    }
    
    [QueryFilterType(ElementProperties.RVM_RESTRICTION_EXPIRATION_DATE)]
    public class RvmRestrictionExpirationDateQueryFilter : DateTimeQueryFilter
    {
        /// <summary>
        /// Date-time base; the activation date right after uses the same base.
        /// </summary>
        public RvmRestrictionExpirationDateQueryFilter() : base("expirationDate", ElementProperties.RVM_RESTRICTION_EXPIRATION_DATE)
        {
            PageGetter = new RvmRestrictionPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.RVM_RESTRICTION_ACTIVATION_DATE)]
    public class RvmRestrictionActivationDateQueryFilter : DateTimeQueryFilter
    {
        public RvmRestrictionActivationDateQueryFilter() : base("activationDate", ElementProperties.RVM_RESTRICTION_ACTIVATION_DATE)
        {
            PageGetter = new RvmRestrictionPageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.RVM_RESTRICTION_USB_PORTS)]
    public class RvmRestrictionUsbPortsQueryFilter : NumericQueryFilter
    {
        /// <summary>
        /// Numeric base for the USB port count.
        /// </summary>
        public RvmRestrictionUsbPortsQueryFilter() : base("usbPorts", ElementProperties.RVM_RESTRICTION_USB_PORTS)
        {
            PageGetter = new RvmRestrictionPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.RVM_RESTRICTION_CONNECTION_TYPE)]
    public class RvmRestrictionConnectionTypeQueryFilter : NumericQueryFilter
    {
        /// <summary>
        /// Numeric base; the instance filters have a class with the same name "connectionType"
        /// under a different key.
        /// </summary>
        public RvmRestrictionConnectionTypeQueryFilter() : base("connectionType", ElementProperties.RVM_RESTRICTION_CONNECTION_TYPE)
        {
            PageGetter = new RvmRestrictionPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.RVM_RESTRICTION_ALLOW_SHERD_FOLDERS_SETTINGS)]
    public class RvmRestrictionAllowSharedFoldersSettingQueryFilter : BoolQueryFilter
    {
        /// <summary>
        /// Boolean base for the shared-folders setting flag.
        /// </summary>
        public RvmRestrictionAllowSharedFoldersSettingQueryFilter() : base("allowSharedFoldersSetting", ElementProperties.RVM_RESTRICTION_ALLOW_SHERD_FOLDERS_SETTINGS)
        {
            PageGetter = new RvmRestrictionPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.RVM_RESTRICTION_ALLOW_CHANGE_MEMORY_AND_CPU_SETTINGS)]
    public class RvmRestrictionAllowChangeMemoryAndCpuSettingsQueryFilter : BoolQueryFilter
    {
        /// <summary>
        /// Boolean base, the second of the two flag filters in this file.
        /// </summary>
        public RvmRestrictionAllowChangeMemoryAndCpuSettingsQueryFilter() : base("allowChangeMemoryAndCpuSettings", ElementProperties.RVM_RESTRICTION_ALLOW_CHANGE_MEMORY_AND_CPU_SETTINGS)
        {
            PageGetter = new RvmRestrictionPageGetter(this);
        }
    }
    #endregion
}
