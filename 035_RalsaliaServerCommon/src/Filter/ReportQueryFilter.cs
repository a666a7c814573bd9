/*
 * Maps report and report-container columns to typed query filters. Each constructor passes a
 * property path and the ElementProperties code from its attribute to the base, then attaches a
 * ReportPageGetter built from the new filter. The container id, name and creation filters use the
 * same "id", "name" and "created" paths as the report id, name and creation filters, so they
 * differ only in their codes. The web-container filters read "webReportContainerId" and
 * "webReportContainerName" instead.
 */
using NHibernate;
using NHibernate.Criterion;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.PageGetter;

namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.REPORT_ID)]
    public class ReportIdQueryFilter : NumericQueryFilter
    {
        #region c-tor
        public ReportIdQueryFilter()
            : base("id", ElementProperties.REPORT_ID)
        {
            PageGetter = new ReportPageGetter(this);
        }
        #endregion
    }

    [QueryFilterType(ElementProperties.REPORT_NAME)]
    public class ReportNameQueryFilter : StringQueryFilter
        {
        #region c-tor
        public ReportNameQueryFilter()
            : base("name", ElementProperties.REPORT_NAME)
        {
            PageGetter = new ReportPageGetter(this);
        }
        #endregion
    }

    [QueryFilterType(ElementProperties.REPORT_DETAILS)]
    public class ReportDetailsQueryFilter : StringQueryFilter
    {
    #region c-tor

        /// <summary>
        /// Details is a free-text string column.
        /// </summary>
        public ReportDetailsQueryFilter() 
            : base("details", ElementProperties.REPORT_DETAILS)
        {
            PageGetter = new ReportPageGetter(this);
        }
    #endregion
    }

    [QueryFilterType(ElementProperties.REPORT_USER)]
    public class ReportUserQueryFilter : StringQueryFilter
    {
    #region c-tor

        /// <summary>
        /// The report user is matched on the "username" property.
        /// </summary>
        public ReportUserQueryFilter()
            : base("username", ElementProperties.REPORT_USER)
        {
            PageGetter = new ReportPageGetter(this);
        }
    #endregion
    }

    [QueryFilterType(ElementProperties.REPORT_CREATED)]
    public class ReportCreationQueryFilter : DateTimeQueryFilter
    {
    #region c-tor

        /// <summary>
        /// Creation time is a date-time column on "created".
        /// </summary>
        public ReportCreationQueryFilter()
            : base("created", ElementProperties.REPORT_CREATED)
        {
            PageGetter = new ReportPageGetter(this);
        }
    #endregion
    }

    [QueryFilterType(ElementProperties.REPORT_TYPE)]
    public class ReportTypeQueryFilter : EnumQueryFilter
    {
    #region c-tor

        /// <summary>
        /// Type goes through the enum base; this is the only EnumQueryFilter among the report
        /// filters.
        /// </summary>
        public ReportTypeQueryFilter()
            : base("type", ElementProperties.REPORT_TYPE)
        {
            PageGetter = new ReportPageGetter(this);
        }
    #endregion
    }

    [QueryFilterType(ElementProperties.REPORT_STATUS)]
    public class ReportStatusQueryFilter : NumericQueryFilter
    {
    #region c-tor

        /// <summary>
        /// Status is compared as a number.
        /// </summary>
        public ReportStatusQueryFilter()
            : base("status", ElementProperties.REPORT_STATUS)
        {
            PageGetter = new ReportPageGetter(this);
        }
    #endregion
    }

    /// <summary>
    /// Report web container id filter - semi-inner 
    /// </summary>
    [QueryFilterType(ElementProperties.REPORT_WEBCONTAINER_ID)]
    public class ReportWebContainerIdQueryFilter : NumericQueryFilter
    {
    #region c-tor

        /// <summary>
        /// Restricts reports by their web container's id, held in an unprefixed property on the
        /// report.
        /// </summary>
        public ReportWebContainerIdQueryFilter()
            : base("webReportContainerId", ElementProperties.REPORT_WEBCONTAINER_ID)
        {
            PageGetter = new ReportPageGetter(this);
        }
    #endregion
    }

    /// <summary>
    /// Report web container name filter - semi-inner 
    /// </summary>
    [QueryFilterType(ElementProperties.REPORT_WEBCONTAINER_NAME)]
    public class ReportWebContainerNameQueryFilter : StringQueryFilter
    {
    #region  C-tor

        public ReportWebContainerNameQueryFilter()
            : base("webReportContainerName", ElementProperties.REPORT_WEBCONTAINER_NAME)
        {
             PageGetter = new ReportPageGetter(this);
        }
    #endregion
    }

    /// <summary>
   /// Report container id filter - does Ralsalia.Server.Common.PageGetter.ReportPageGetter(this); 
   /// (by ourselves)
   /// </summary>
    [QueryFilterType(ElementProperties.REPORT_CONTAINER_ID)]
    public class ReportContainerIdQueryFilter : NumericQueryFilter
    {
        #region C-tor

        /// <summary>
        /// Uses the same "id" path and page getter as ReportIdQueryFilter; only the
        /// REPORT_CONTAINER_ID code tells them apart.
        /// </summary>
        public ReportContainerIdQueryFilter()
            : base("id", ElementProperties.REPORT_CONTAINER_ID)
        {
            PageGetter = new ReportPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// Report container name filter does Ralsalia.Server.Common.PageGetter.ReportPageGetter(this);
    /// (by ourselves)
    /// </summary>
    [QueryFilterType(ElementProperties.REPORT_CONTAINER_NAME)]
    public class ReportContainerNameQueryFilter : StringQueryFilter
    {
        #region c-tor

        /// <summary>
        /// Shares the "name" path with ReportNameQueryFilter under the REPORT_CONTAINER_NAME code.
        /// </summary>
        public ReportContainerNameQueryFilter()
            : base("name", ElementProperties.REPORT_CONTAINER_NAME)
        {
            PageGetter = new ReportPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// Report container creation filter 
    /// does Ralsalia.Server.Common.PageGetter.ReportPageGetter(this);
    /// (by ourselves)
    /// </summary>
    [QueryFilterType(ElementProperties.REPORT_CONTAINER_CREATED)]
    public class ReportContainerCreationQueryFilter : DateTimeQueryFilter
    {
         #region c-tor
        /// <summary>
        /// Shares the "created" path with ReportCreationQueryFilter under the
        /// REPORT_CONTAINER_CREATED code.
        /// </summary>
        public ReportContainerCreationQueryFilter()
            : base("created", ElementProperties.REPORT_CONTAINER_CREATED)
        {
            PageGetter = new ReportPageGetter(this);
        }
        #endregion
    }
}
