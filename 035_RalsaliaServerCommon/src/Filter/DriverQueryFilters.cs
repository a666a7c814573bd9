/*
 * Declares one filter class per driver property. Each class is tagged with an ElementProperties
 * key, passes that same key and a name string to a typed base filter, and then gives itself a new
 * DriverPageGetter built around itself. The base class sets the kind of value: numeric for the id,
 * bool for boot and enabled, date-time for the two dates, and string for the other seven. All
 * twelve classes use the same getter type.
 */
using Ralsalia.Server.Common.QueryProviders;
using Ralsalia.Common;

namespace Ralsalia.Server.Common.Filter
{
    #region Driver query filters

    /// <summary>
    /// The attribute key must be a compile-time constant, so it is a const or enum member, and it
    /// matches the key passed to the base below; keep the two equal when editing.
    /// </summary>
    [QueryFilterType(ElementProperties.DRIVER_ID)]
    public class DriverIdQueryFilter : NumericQueryFilter
    {
        public DriverIdQueryFilter() : base("id", ElementProperties.DRIVER_ID)
        {
            // The base constructor has finished before this assignment, so the getter gets a
            // filter already carrying "id" and its key; every new filter builds its own getter
            // instead of sharing one.
            PageGetter = new DriverPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.DRIVER_CLASS_NAME)]
    public class DriverNameQueryFilter : StringQueryFilter
    {
        /// <summary>
        /// This class serves the DRIVER_CLASS_NAME key with the name "className", although the
        /// class itself is called DriverNameQueryFilter.
        /// </summary>
        public DriverNameQueryFilter() : base("className", ElementProperties.DRIVER_CLASS_NAME)
        {
            PageGetter = new DriverPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.DRIVER_INF_NAME)]
    public class DriverInfNameQueryFilter : StringQueryFilter
    {
        /// <summary>
        /// The INF file name is a separate string filter from the class name above.
        /// </summary>
        public DriverInfNameQueryFilter() : base("infFileName", ElementProperties.DRIVER_INF_NAME)
        {
            PageGetter = new DriverPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.DRIVER_CLASS_GUID)]
    public class DriverGuidQueryFilter : StringQueryFilter
    {
        /// <summary>
        /// The class GUID goes through the string base, not the numeric one used for the id.
        /// </summary>
        public DriverGuidQueryFilter() : base("classGuid", ElementProperties.DRIVER_CLASS_GUID)
        {
            PageGetter = new DriverPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.DRIVER_BOOT)]
    public class DriverBootQueryFilter : BoolQueryFilter
    {
        /// <summary>
        /// Boolean base; DriverEnabledQueryFilter at the end of this file uses the same base and
        /// getter type.
        /// </summary>
        public DriverBootQueryFilter() : base("bootCritical", ElementProperties.DRIVER_BOOT)
        {
            PageGetter = new DriverPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.DRIVER_PROVIDER)]
    public class DriverProviderQueryFilter : StringQueryFilter
    {
        public DriverProviderQueryFilter() : base("provider", ElementProperties.DRIVER_PROVIDER)
        {
            PageGetter = new DriverPageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.DRIVER_VERSION)]
    public class DriverVersionQueryFilter : StringQueryFilter
    {
        /// <summary>
        /// Version uses the string base, as do the platforms and PnP IDs filters below.
        /// </summary>
        public DriverVersionQueryFilter() : base("version", ElementProperties.DRIVER_VERSION)
        {
            PageGetter = new DriverPageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.DRIVER_PLATFORMS)]
    public class DriverPlatformQueryFilter : StringQueryFilter
    {
        public DriverPlatformQueryFilter() : base("platforms", ElementProperties.DRIVER_PLATFORMS)
        {
            PageGetter = new DriverPageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.DRIVER_DATE)]
    public class DriverDateQueryFilter : DateTimeQueryFilter
    {
        /// <summary>
        /// Date-time base for "date"; the import-date filter right after uses the same base with
        /// the name "importDate".
        /// </summary>
        public DriverDateQueryFilter() : base("date", ElementProperties.DRIVER_DATE)
        {
            PageGetter = new DriverPageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.DRIVER_IMPORT_DATE)]
    public class DriverImportDateQueryFilter : DateTimeQueryFilter
    {
        public DriverImportDateQueryFilter() : base("importDate", ElementProperties.DRIVER_IMPORT_DATE)
        {
            PageGetter = new DriverPageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.DRIVER_PNPIDS)]
    public class DriverPnpIdsQueryFilter : StringQueryFilter
    {
        /// <summary>
        /// The plural name "pnpIds" is handled by a single string filter.
        /// </summary>
        public DriverPnpIdsQueryFilter() : base("pnpIds", ElementProperties.DRIVER_PNPIDS)
        {
            PageGetter = new DriverPageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.DRIVER_ENABLED)]
    public class DriverEnabledQueryFilter : BoolQueryFilter
    {
        public DriverEnabledQueryFilter() : base("enabled", ElementProperties.DRIVER_ENABLED)
        {
            PageGetter = new DriverPageGetter(this);
        }
    }
    #endregion
}
