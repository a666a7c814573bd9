using Ralsalia.Common;
using Ralsalia.Server.Common.QueryProviders;

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// Every filter pairs its QueryFilterType attribute with the same ElementProperties value it
    /// passes to the base constructor. Keep the two equal, or the column the filter is registered
    /// under will differ from the column it reports.
    /// </summary>
    [QueryFilterType(ElementProperties.ReportContainerCreatedBy)]
    public class ReportContainerCreatedByQueryFilter : StringQueryFilter
    {
        /// <summary>
        /// "createdBy" is a plain string naming the stored field. Renaming that field compiles fine
        /// but breaks this filter only when it runs.
        /// </summary>
        public ReportContainerCreatedByQueryFilter() : base("createdBy", ElementProperties.ReportContainerCreatedBy)
        {
            // C# runs the base constructor before this body, so PageGetter is still unset while
            // the base constructor executes.
            PageGetter = new ReportPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.ReportContainerType)]
    public class ReportContainerTypeQueryFilter : EnumQueryFilter
    {
        /// <summary>
        /// The report type is an enum value, not free text.
        /// </summary>
        public ReportContainerTypeQueryFilter() : base("type", ElementProperties.ReportContainerType)
        {
            PageGetter = new ReportPageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.ReportContainerSchedule)]
    public class ReportContainerScheduleQueryFilter : NumericQueryFilter
    {
        /// <summary>
        /// The schedule is filtered by its interval counted in days, as a number.
        /// </summary>
        public ReportContainerScheduleQueryFilter() : base("intervalByDays", ElementProperties.ReportContainerSchedule)
        {
            PageGetter = new ReportPageGetter(this);
        }
    }
    [QueryFilterType(ElementProperties.ReportContainerLastModified)]
    public class ReportContainerLastModifiedQueryFilter : DateTimeQueryFilter
    {
        /// <summary>
        /// Last modified is compared as a date, not as text.
        /// </summary>
        public ReportContainerLastModifiedQueryFilter() : base("lastModified", ElementProperties.ReportContainerLastModified)
        {
            PageGetter = new ReportPageGetter(this);
        }
    }

    [QueryFilterType(ElementProperties.ReportContainerDetails)]
    public class ReportContainerDetailsQueryFilter : StringQueryFilter
    {
        public ReportContainerDetailsQueryFilter() : base("details", ElementProperties.ReportContainerDetails)
        {
            PageGetter = new ReportPageGetter(this);
        }
    }

}
