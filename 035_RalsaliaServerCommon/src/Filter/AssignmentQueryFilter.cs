using NHibernate;
using NHibernate.Criterion;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Core;
using Ralsalia.Server.Common.PageGetter;
using Ralsalia.Server.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// suppurt filter for id column
    /// </summary>
    [QueryFilterType(ElementProperties.AssginmentIdQueryFilter)]
    public class AssginmentIdQueryFilter : NumericQueryFilter
    {
        #region c-tor
        /// <summary>
        /// Assignment paths mix the assignment's own properties with the task, container, baseImage
        /// and pvd associations.
        /// </summary>
        public AssginmentIdQueryFilter() :
            base("id", ElementProperties.AssginmentIdQueryFilter)
        {
            PageGetter = new AssignmentPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// Assigment start-time filter
    /// </summary>
    [QueryFilterType(ElementProperties.AssignmentStartTimeQueryFilter)]
    public class AssignmentStartTimeQueryFilter : DateTimeQueryFilter
    {
        #region c-tor
        /// <summary>
        /// Start time comes from the owning task, while the end time below is the assignment's own
        /// endTime property.
        /// </summary>
        public AssignmentStartTimeQueryFilter()
            : base("task.startTime", ElementProperties.AssignmentStartTimeQueryFilter)
        {
            PageGetter = new AssignmentPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// Assigment end-time filter
    /// </summary>
    [QueryFilterType(ElementProperties.AssignmentEndTimeQueryFilter)]
    public class AssignmentEndTimeQueryFilter : DateTimeQueryFilter
    {
        #region c-tor
        public AssignmentEndTimeQueryFilter()
            : base("endTime", ElementProperties.AssignmentEndTimeQueryFilter)
        {
            PageGetter = new AssignmentPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// Assigment user name filter
    /// </summary>
    [QueryFilterType(ElementProperties.AssignmentUserNameQueryFilter)]
    public class AssignmentUserNameQueryFilter : StringQueryFilter
    {
        #region c-tor
        public AssignmentUserNameQueryFilter()
            : base("task.username", ElementProperties.AssignmentUserNameQueryFilter)
        {
            PageGetter = new AssignmentPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// Assigment OS version filter
    /// </summary>
    [QueryFilterType(ElementProperties.AssignmentOSQueryFilter)]
    public class AssignmentOSQueryFilter : StringQueryFilter
    {
        #region c-tor
        /// <summary>
        /// osVersion is compared as a string here, unlike the numeric osVersion filter on the cvd
        /// list.
        /// </summary>
        public AssignmentOSQueryFilter()
            : base("container.osVersion", ElementProperties.AssignmentOSQueryFilter)
        {
            PageGetter = new AssignmentPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// Assigment type filter
    /// </summary>
    [QueryFilterType(ElementProperties.AssignmentTypeQueryFilter)]
    public class AssignmentTypeQueryFilter : StringQueryFilter
    {
        #region c-tor
        public AssignmentTypeQueryFilter()
            : base("type", ElementProperties.AssignmentTypeQueryFilter)
        {
            PageGetter = new AssignmentPageGetter(this);
        }
        #endregion
    }
    
    /// <summary>
    /// Assigment hardware vendor filter
    /// </summary>
    [QueryFilterType(ElementProperties.AssignmentHardwareVendorQueryFilter)]
    public class AssignmentHardwareVendorQueryFilter : StringQueryFilter
    {
        #region c-tor
        public AssignmentHardwareVendorQueryFilter()
            : base("container.vendor", ElementProperties.AssignmentHardwareVendorQueryFilter)
        {
            PageGetter = new AssignmentPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// Assigment base image filter
    /// </summary>
    [QueryFilterType(ElementProperties.AssignmentBaseImageQueryFilter)]
    public class AssignmentBaseImageQueryFilter : ThreeFieldsQueryFilter
    {
        #region c-tor
        /// <summary>
        /// The page getter works with id, the base image name, and the major and minor version.
        /// </summary>
        public AssignmentBaseImageQueryFilter()
            :
                base("id", "baseImage.name", "baseImage.majorVersion", "baseImage.minorVersion", ElementProperties.AssignmentBaseImageQueryFilter)
        {
            PageGetter = new AssignmentBaseImagePageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// Assigment BI name filter
    /// </summary>
    [QueryFilterType(ElementProperties.AssignmentBINameQueryFilter)]
    public class AssignmentBINameQueryFilter : AssignmentBaseImageQueryFilter
    {

        #region c-tor
        /// <summary>
        /// Relies on the parameterless base constructor, so the base image paths and page getter
        /// are inherited unchanged.
        /// </summary>
        public AssignmentBINameQueryFilter()
        {
            // The base constructor has already built the page getter from this instance while
            // FieldCode still held the base image code. The code is replaced only afterwards.
            FieldCode = ElementProperties.AssignmentBINameQueryFilter;
        }
        #endregion

        /// <summary>
        /// Field initializers run before the base constructor, so the inner filter exists before
        /// any base code executes.
        /// </summary>
        private readonly InnerAssignmentBaseImageNameQueryFilter innerFilter = new InnerAssignmentBaseImageNameQueryFilter();

        /// <summary>
        /// Filtering uses only baseImage.name through the inner string filter. The version fields
        /// play no part in the criterion.
        /// </summary>
        public override ICriterion ApplyFilterInternal(ISession session, ICriteria criteria,
                                                       QueryFilterOperator op, object value)
        {
            return innerFilter.ApplyFilter(session, criteria, op, value);
        }

        /// <summary>
        /// Sets no page getter. Here it is used only to build the criterion.
        /// </summary>
        public class InnerAssignmentBaseImageNameQueryFilter : StringQueryFilter
        {
            public InnerAssignmentBaseImageNameQueryFilter() :
                base("baseImage.name", ElementProperties.AssignmentBINameQueryFilter)
            {
            }
        }
    }

    /// <summary>
    /// Assigment task name filter
    /// </summary>
    [QueryFilterType(ElementProperties.AssignmentTaskNameQueryFilter)]
    public class AssignmentTaskNameQueryFilter : CodeQueryFilter
    {
        #region c-tor
        public AssignmentTaskNameQueryFilter()
            : base("task.name", ElementProperties.AssignmentTaskNameQueryFilter)
        {
            PageGetter = new AssignmentPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// Assigment BI version filter
    /// </summary>
    [QueryFilterType(ElementProperties.AssignmentBaseImageVersionQueryFilter)]
    public class AssignmentBaseImageVersionQueryFilter : AssignmentBaseImageQueryFilter
    {
        #region c-tor
        /// <summary>
        /// Same pattern as the name filter: inherited paging with a replaced field code.
        /// </summary>
        public AssignmentBaseImageVersionQueryFilter()
        {
            FieldCode = ElementProperties.AssignmentBaseImageVersionQueryFilter;
        }
        #endregion

        private readonly InnerAssignmentBaseImageVersionQueryFilter innerFilter = new InnerAssignmentBaseImageVersionQueryFilter();

        public override ICriterion ApplyFilterInternal(ISession session, ICriteria criteria,
                                                       QueryFilterOperator op, object value)
        {
            // Calls ApplyFilterInternal directly, not ApplyFilter as the name filter does, so
            // whatever ApplyFilter adds around it is not applied here.
            return innerFilter.ApplyFilterInternal(session, criteria, op, value);
        }


        /// <summary>
        /// Compares name together with major and minor version through ImageVersionQueryFilter.
        /// </summary>
        public class InnerAssignmentBaseImageVersionQueryFilter : ImageVersionQueryFilter
        {
            public InnerAssignmentBaseImageVersionQueryFilter()
                : base("baseImage.name", "baseImage.majorVersion", "baseImage.minorVersion", ElementProperties.AssignmentBaseImageVersionQueryFilter)
            {
            }
        }
    }

    /// <summary>
    /// cvd name filter
    /// </summary>
    [QueryFilterType(ElementProperties.AssignmentCvdNameQueryFilter)]
    public class AssignmentCvdNameQueryFilter : StringQueryFilter
    {
        #region c-tor
        /// <summary>
        /// The cvd name is read through the pvd association, and the cvd id filter below uses the
        /// same association.
        /// </summary>
        public AssignmentCvdNameQueryFilter()
            : base("pvd.name", ElementProperties.AssignmentCvdNameQueryFilter)
        {
            PageGetter = new AssignmentPageGetter(this);
        }
        #endregion
    }
    
    /// <summary>
    /// assignment is obsolete filter
    /// </summary>
    [QueryFilterType(ElementProperties.AssignmentObsoleteQueryFilter)]
    public class AssignmentObsoleteQueryFilter : BoolQueryFilter
    {
        #region c-tor
        public AssignmentObsoleteQueryFilter()
            : base("obsolete", ElementProperties.AssignmentObsoleteQueryFilter)
        {
            PageGetter = new AssignmentPageGetter(this);
        }
        #endregion
    }
    
    /// <summary>
    /// Assigment cvd id filter
    /// </summary>
    [QueryFilterType(ElementProperties.AssignmentCvdIdQueryFilter)]
    public class AssignmentCvdIdQueryFilter : NumericQueryFilter
    {
        #region c-tor
        public AssignmentCvdIdQueryFilter()
            : base("pvd.id", ElementProperties.AssignmentCvdIdQueryFilter)
        {
            PageGetter = new AssignmentPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// Assigment task id filter
    /// </summary>
    [QueryFilterType(ElementProperties.AssignmentTaskIdQueryFilter)]
    public class AssignmentTaskIdQueryFilter : NumericQueryFilter
    {
        #region c-tor
        public AssignmentTaskIdQueryFilter()
            : base("task.id", ElementProperties.AssignmentTaskIdQueryFilter)
        {
            PageGetter = new AssignmentPageGetter(this);
        }

        #endregion
    }

    /// <summary>
    /// Assigment status filter (Numeric)
    /// </summary>
    [QueryFilterType(ElementProperties.AssignmentStatusQueryFilter)]
    public class AssignmentStatusQueryFilter : ThreeFieldsQueryFilter
    {
        #region c-tor
        /// <summary>
        /// The page getter sees status together with the download and upload percentages, but
        /// filtering covers status only.
        /// </summary>
        public AssignmentStatusQueryFilter()
            : base("id", "status", "container.downloadTotalPercentage", "container.uploadTotalPercentage", ElementProperties.AssignmentStatusQueryFilter)
        {
            PageGetter = new AssignmentStatusPageGetter(this);
        }
        #endregion

        private readonly AssignmentStatusInnerQueryFilter innerFilter = new AssignmentStatusInnerQueryFilter();

        public override ICriterion ApplyFilterInternal(ISession session, ICriteria criteria,
                                                       QueryFilterOperator op, object value)
        {
            // Example: Equal 3 compares only the status column. Neither percentage takes part in
            // the match.
            return innerFilter.ApplyFilter(session, criteria, op, value);
        }

        /// <summary>
        /// Private and sealed; only the outer status filter uses it.
        /// </summary>
        private sealed class AssignmentStatusInnerQueryFilter : NumericQueryFilter
        {
            public AssignmentStatusInnerQueryFilter() :
                base("status", ElementProperties.AssignmentStatusQueryFilter)
            {
                // Its own page getter is created, but only ApplyFilter is called on this instance.
                // The outer filter exposes AssignmentStatusPageGetter.
                PageGetter = new AssignmentPageGetter(this);
            }
        }
    }
 }
