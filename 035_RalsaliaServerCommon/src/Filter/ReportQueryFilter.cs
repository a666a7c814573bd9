using NHibernate;
using NHibernate.Criterion;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Core;
using Ralsalia.Server.Common.PageGetter;

namespace Ralsalia.Server.Common.Filter
{
    [QueryFilterType(ElementProperties.ReportIdQueryFilter)]
    public class ReportIdQueryFilter : NumericQueryFilter
    {
        #region c-tor
        /// <summary>
        /// Report filters all page through ReportPageGetter.
        /// </summary>
        public ReportIdQueryFilter()
            : base("id", ElementProperties.ReportIdQueryFilter)
        {
            PageGetter = new ReportPageGetter(this);
        }
        #endregion
    }

    [QueryFilterType(ElementProperties.ReportNameQueryFilter)]
    public class ReportNameQueryFilter : StringQueryFilter
        {
        #region c-tor
        public ReportNameQueryFilter()
            : base("name", ElementProperties.ReportNameQueryFilter)
        {
            PageGetter = new ReportPageGetter(this);
        }
        #endregion
    }

    [QueryFilterType(ElementProperties.ReportDetailsQueryFilter)]
    public class ReportDetailsQueryFilter : StringQueryFilter
    {
    #region c-tor

        /// <summary>
        /// details is matched with string rules as free text.
        /// </summary>
        public ReportDetailsQueryFilter() 
            : base("details", ElementProperties.ReportDetailsQueryFilter)
        {
            PageGetter = new ReportPageGetter(this);
        }
    #endregion
    }

    [QueryFilterType(ElementProperties.ReportUserQueryFilter)]
    public class ReportUserQueryFilter : StringQueryFilter
    {
    #region c-tor

        public ReportUserQueryFilter()
            : base("username", ElementProperties.ReportUserQueryFilter)
        {
            PageGetter = new ReportPageGetter(this);
        }
    #endregion
    }

    [QueryFilterType(ElementProperties.ReportCreationQueryFilter)]
    public class ReportCreationQueryFilter : DateTimeQueryFilter
    {
    #region c-tor

        public ReportCreationQueryFilter()
            : base("created", ElementProperties.ReportCreationQueryFilter)
        {
            PageGetter = new ReportPageGetter(this);
        }
    #endregion
    }

    [QueryFilterType(ElementProperties.ReportTypeQueryFilter)]
    public class ReportTypeQueryFilter : EnumQueryFilter
    {
    #region c-tor

        /// <summary>
        /// Type goes through EnumQueryFilter, the only enum-based filter in these files.
        /// </summary>
        public ReportTypeQueryFilter()
            : base("type", ElementProperties.ReportTypeQueryFilter)
        {
            PageGetter = new ReportPageGetter(this);
        }
    #endregion
    }

    [QueryFilterType(ElementProperties.ReportStatusQueryFilter)]
    public class ReportStatusQueryFilter : NumericQueryFilter
    {
    #region c-tor

        /// <summary>
        /// Status is compared as a number.
        /// </summary>
        public ReportStatusQueryFilter()
            : base("status", ElementProperties.ReportStatusQueryFilter)
        {
            PageGetter = new ReportPageGetter(this);
        }
    #endregion
    }

    /// <summary>
    /// Report web container id filter - semi-inner 
    /// </summary>
    [QueryFilterType(ElementProperties.ReportWebContainerIdQueryFilter)]
    public class ReportWebContainerIdQueryFilter : NumericQueryFilter
    {
    #region c-tor

        /// <summary>
        /// These read webReportContainerId and webReportContainerName as properties of the report
        /// itself.
        /// </summary>
        public ReportWebContainerIdQueryFilter()
            : base("webReportContainerId", ElementProperties.ReportWebContainerIdQueryFilter)
        {
            PageGetter = new ReportPageGetter(this);
        }
    #endregion
    }

    /// <summary>
    /// Report web container name filter - semi-inner 
    /// </summary>
    [QueryFilterType(ElementProperties.ReportWebContainerNameQueryFilter)]
    public class ReportWebContainerNameQueryFilter : StringQueryFilter
    {
    #region  C-tor

        public ReportWebContainerNameQueryFilter()
            : base("webReportContainerName", ElementProperties.ReportWebContainerNameQueryFilter)
        {
             PageGetter = new ReportPageGetter(this);
        }
    #endregion
    }

    /// <summary>
   /// Report container id filter - does Ralsalia.Server.Common.PageGetter.ReportPageGetter(this); 
   /// (by ourselves)
   /// </summary>
    [QueryFilterType(ElementProperties.ReportContainerIdQueryFilter)]
    public class ReportContainerIdQueryFilter : NumericQueryFilter
    {
        #region C-tor

        /// <summary>
        /// Same id path and page getter as ReportIdQueryFilter. Only the field code tells the two
        /// apart.
        /// </summary>
        public ReportContainerIdQueryFilter()
            : base("id", ElementProperties.ReportContainerIdQueryFilter)
        {
            PageGetter = new ReportPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// Report container name filter does Ralsalia.Server.Common.PageGetter.ReportPageGetter(this);
    /// (by ourselves)
    /// </summary>
    [QueryFilterType(ElementProperties.ReportContainerNameQueryFilter)]
    public class ReportContainerNameQueryFilter : StringQueryFilter
    {
        #region c-tor

        /// <summary>
        /// Same name path as ReportNameQueryFilter, told apart only by the field code.
        /// </summary>
        public ReportContainerNameQueryFilter()
            : base("name", ElementProperties.ReportContainerNameQueryFilter)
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
    [QueryFilterType(ElementProperties.ReportContainerCreationQueryFilter)]
    public class ReportContainerCreationQueryFilter : DateTimeQueryFilter
    {
         #region c-tor
        /// <summary>
        /// Same created path as ReportCreationQueryFilter, told apart only by the field code.
        /// </summary>
        public ReportContainerCreationQueryFilter()
            : base("created", ElementProperties.ReportContainerCreationQueryFilter)
        {
            PageGetter = new ReportPageGetter(this);
        }
        #endregion
    }
}
