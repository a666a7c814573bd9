/*
 * Declares the report-container filters. Each is tagged with an ElementProperties key, passes that
 * key and a name string to a typed base filter, and then attaches a new ReportPageGetter built
 * around itself. The bases differ: string for creator and details, enum for type, numeric for the
 * schedule, and date-time for last modified.
 */
using Ralsalia.Common;
using Ralsalia.Server.Common.QueryProviders;

namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.REPORT_CONTAINER_CREATED_BY)]
    public class ReportContainerCreatedByQueryFilter : StringQueryFilter
    {
        public ReportContainerCreatedByQueryFilter() : base("createdBy", ElementProperties.REPORT_CONTAINER_CREATED_BY)
        {
            // This is assigned after the base constructor has run, so the getter is handed a
            // filter whose name and key are already set.
            PageGetter = new ReportPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.REPORT_CONTAINER_TYPE)]
    public class ReportContainerTypeQueryFilter : EnumQueryFilter
    {
        /// <summary>
        /// Enum base for the container type; the short name "type" is passed as given.
        /// </summary>
        public ReportContainerTypeQueryFilter() : base("type", ElementProperties.REPORT_CONTAINER_TYPE)
        {
            PageGetter = new ReportPageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.REPORT_CONTAINER_SCHEDULE)]
    public class ReportContainerScheduleQueryFilter : NumericQueryFilter
    {
        /// <summary>
        /// The schedule key pairs with the name "intervalByDays" and goes through the numeric base.
        /// </summary>
        public ReportContainerScheduleQueryFilter() : base("intervalByDays", ElementProperties.REPORT_CONTAINER_SCHEDULE)
        {
            PageGetter = new ReportPageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.REPORT_CONTAINER_LAST_MODIFIED)]
    public class ReportContainerLastModifiedQueryFilter : DateTimeQueryFilter
    {
        /// <summary>
        /// Date-time base for the last-modified value.
        /// </summary>
        public ReportContainerLastModifiedQueryFilter() : base("lastModified", ElementProperties.REPORT_CONTAINER_LAST_MODIFIED)
        {
            PageGetter = new ReportPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.REPORT_CONTAINER_DETAILS)]
    public class ReportContainerDetailsQueryFilter : StringQueryFilter
    {
        /// <summary>
        /// String base for the details text, as for the creator above.
        /// </summary>
        public ReportContainerDetailsQueryFilter() : base("details", ElementProperties.REPORT_CONTAINER_DETAILS)
        {
            PageGetter = new ReportPageGetter(this);
        }
    }

}
