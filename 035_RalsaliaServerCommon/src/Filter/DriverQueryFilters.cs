using Ralsalia.Server.Common.QueryProviders;
using Ralsalia.Common;

namespace Ralsalia.Server.Common.Filter
{
    #region Driver query filters

    [QueryFilterType(ElementProperties.DriverId)]
    public class DriverIdQueryFilter : NumericQueryFilter
    {
        /// <summary>
        /// Each driver filter passes itself to a new DriverPageGetter, so every filter instance
        /// owns a separate getter bound to it.
        /// </summary>
        public DriverIdQueryFilter() : base("id", ElementProperties.DriverId)
        {
            PageGetter = new DriverPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.DriverName)]
    public class DriverNameQueryFilter : StringQueryFilter
    {
        /// <summary>
        /// The driver name column is stored under "className". The column title and the field name
        /// differ, so keep this literal in step with the stored field, not with the title.
        /// </summary>
        public DriverNameQueryFilter() : base("className", ElementProperties.DriverName)
        {
            PageGetter = new DriverPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.DriverInfName)]
    public class DriverInfNameQueryFilter : StringQueryFilter
    {
        /// <summary>
        /// The INF file name and the class GUID are both stored as text, so the GUID is matched as
        /// a string rather than parsed.
        /// </summary>
        public DriverInfNameQueryFilter() : base("infFileName", ElementProperties.DriverInfName)
        {
            PageGetter = new DriverPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.DriverGuid)]
    public class DriverGuidQueryFilter : StringQueryFilter
    {
        public DriverGuidQueryFilter() : base("classGuid", ElementProperties.DriverGuid)
        {
            PageGetter = new DriverPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.DriverBoot)]
    public class DriverBootQueryFilter : BoolQueryFilter
    {
        /// <summary>
        /// Boot critical and enabled are stored flags, filtered through BoolQueryFilter.
        /// </summary>
        public DriverBootQueryFilter() : base("bootCritical", ElementProperties.DriverBoot)
        {
            PageGetter = new DriverPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.DriverProvider)]
    public class DriverProviderQueryFilter : StringQueryFilter
    {
        public DriverProviderQueryFilter() : base("provider", ElementProperties.DriverProvider)
        {
            PageGetter = new DriverPageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.DriverVersion)]
    public class DriverVersionQueryFilter : StringQueryFilter
    {
        /// <summary>
        /// The version is held as text, so it is matched as a string, not compared numerically.
        /// </summary>
        public DriverVersionQueryFilter() : base("version", ElementProperties.DriverVersion)
        {
            PageGetter = new DriverPageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.DriverPlatform)]
    public class DriverPlatformQueryFilter : StringQueryFilter
    {
        /// <summary>
        /// The "platforms" field is filtered as one text value.
        /// </summary>
        public DriverPlatformQueryFilter() : base("platforms", ElementProperties.DriverPlatform)
        {
            PageGetter = new DriverPageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.DriverDate)]
    public class DriverDateQueryFilter : DateTimeQueryFilter
    {
        /// <summary>
        /// The driver date and the import date are separate stored fields, and both are filtered as
        /// dates.
        /// </summary>
        public DriverDateQueryFilter() : base("date", ElementProperties.DriverDate)
        {
            PageGetter = new DriverPageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.DriverImportDate)]
    public class DriverImportDateQueryFilter : DateTimeQueryFilter
    {
        public DriverImportDateQueryFilter() : base("importDate", ElementProperties.DriverImportDate)
        {
            PageGetter = new DriverPageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.DriverPnpIds)]
    public class DriverPnpIdsQueryFilter : StringQueryFilter
    {
        /// <summary>
        /// The plug and play ids live in the single text field "pnpIds" and are matched as a
        /// string.
        /// </summary>
        public DriverPnpIdsQueryFilter() : base("pnpIds", ElementProperties.DriverPnpIds)
        {
            PageGetter = new DriverPageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.DriverEnabled)]
    public class DriverEnabledQueryFilter : BoolQueryFilter
    {
        public DriverEnabledQueryFilter() : base("enabled", ElementProperties.DriverEnabled)
        {
            PageGetter = new DriverPageGetter(this);
        }
    }
    #endregion
}
