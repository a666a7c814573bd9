/*
 * Maps assignment columns to typed query filters: numeric, string, date-time, bool, code and
 * three-field. Each class is tagged with an ElementProperties code and passes that same code, with
 * a property path, to its base. Dotted paths such as "task.startTime", "container.osVersion",
 * "baseImage.name" or "pvd.id" reach through a related object or alias, while bare paths such as
 * "type" and "obsolete" sit on the assignment itself. The constructors shown attach a page getter
 * built from the new filter, and the two base-image subclasses inherit theirs. Three classes
 * override ApplyFilterInternal and pass the criterion work to a private inner filter, so the
 * columns handed to the base and the property actually restricted can differ.
 */
using NHibernate;
using NHibernate.Criterion;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.PageGetter;

namespace Ralsalia.Server.Common.Filter
{
    /// <summary>
    /// suppurt filter for id column
    /// </summary>
    [QueryFilterType(ElementProperties.ASSIGNMENT_ID)]
    public class AssginmentIdQueryFilter : NumericQueryFilter
    {
        #region c-tor
        /// <summary>
        /// The "id" path is the assignment's own key, and the page getter is built with this
        /// instance as its argument.
        /// </summary>
        public AssginmentIdQueryFilter() :
            base("id", ElementProperties.ASSIGNMENT_ID)
        {
            PageGetter = new AssignmentPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// Assigment start-time filter
    /// </summary>
    [QueryFilterType(ElementProperties.ASSIGNMENT_START_TIME)]
    public class AssignmentStartTimeQueryFilter : DateTimeQueryFilter
    {
        #region c-tor
        /// <summary>
        /// Start time is read through the linked task ("task.startTime"), while the end-time filter
        /// below uses the assignment's own "endTime", so the two columns come from different
        /// objects.
        /// </summary>
        public AssignmentStartTimeQueryFilter()
            : base("task.startTime", ElementProperties.ASSIGNMENT_START_TIME)
        {
            PageGetter = new AssignmentPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// Assigment end-time filter
    /// </summary>
    [QueryFilterType(ElementProperties.ASSIGNMENT_END_TIME)]
    public class AssignmentEndTimeQueryFilter : DateTimeQueryFilter
    {
        #region c-tor
        public AssignmentEndTimeQueryFilter()
            : base("endTime", ElementProperties.ASSIGNMENT_END_TIME)
        {
            PageGetter = new AssignmentPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// Assigment user name filter
    /// </summary>
    [QueryFilterType(ElementProperties.ASSIGNMENT_USERNAME)]
    public class AssignmentUserNameQueryFilter : StringQueryFilter
    {
        #region c-tor
        /// <summary>
        /// User name also comes through the task path, not from a property of the assignment.
        /// </summary>
        public AssignmentUserNameQueryFilter()
            : base("task.username", ElementProperties.ASSIGNMENT_USERNAME)
        {
            PageGetter = new AssignmentPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// Assigment OS version filter
    /// </summary>
    [QueryFilterType(ElementProperties.ASSIGNMENT_OS)]
    public class AssignmentOSQueryFilter : StringQueryFilter
    {
        #region c-tor
        /// <summary>
        /// OS version, and hardware vendor below, are taken from the container linked to the
        /// assignment and compared as strings.
        /// </summary>
        public AssignmentOSQueryFilter()
            : base("container.osVersion", ElementProperties.ASSIGNMENT_OS)
        {
            PageGetter = new AssignmentPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// Assigment type filter
    /// </summary>
    [QueryFilterType(ElementProperties.ASSIGNMENT_TYPE)]
    public class AssignmentTypeQueryFilter : StringQueryFilter
    {
        #region c-tor
        public AssignmentTypeQueryFilter()
            : base("type", ElementProperties.ASSIGNMENT_TYPE)
        {
            PageGetter = new AssignmentPageGetter(this);
        }
        #endregion
    }
    
    /// <summary>
    /// Assigment hardware vendor filter
    /// </summary>
    [QueryFilterType(ElementProperties.ASSIGNMENT_HARDWARE_VENDOR)]
    public class AssignmentHardwareVendorQueryFilter : StringQueryFilter
    {
        #region c-tor
        public AssignmentHardwareVendorQueryFilter()
            : base("container.vendor", ElementProperties.ASSIGNMENT_HARDWARE_VENDOR)
        {
            PageGetter = new AssignmentPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// Assigment base image filter
    /// </summary>
    [QueryFilterType(ElementProperties.ASSIGNMENT_BASE_IMAGE)]
    public class AssignmentBaseImageQueryFilter : ThreeFieldsQueryFilter
    {
        #region c-tor
        /// <summary>
        /// Passes "id" followed by the image name, major and minor version paths to the three-field
        /// base, and uses AssignmentBaseImagePageGetter instead of AssignmentPageGetter. The name
        /// and version subclasses below inherit these settings through their implicit base
        /// constructor call.
        /// </summary>
        public AssignmentBaseImageQueryFilter()
            :
                base("id", "baseImage.name", "baseImage.majorVersion", "baseImage.minorVersion", ElementProperties.ASSIGNMENT_BASE_IMAGE)
        {
            PageGetter = new AssignmentBaseImagePageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// Assigment BI name filter
    /// </summary>
    [QueryFilterType(ElementProperties.ASSIGNMENT_BASE_IMAGE_NAME)]
    public class AssignmentBINameQueryFilter : AssignmentBaseImageQueryFilter
    {

        #region c-tor
        /// <summary>
        /// The implicit base constructor runs first and sets the paths, the ASSIGNMENT_BASE_IMAGE
        /// code and the base-image page getter. Reassigning FieldCode afterwards makes this filter
        /// carry ASSIGNMENT_BASE_IMAGE_NAME while keeping that page getter.
        /// </summary>
        public AssignmentBINameQueryFilter()
        {
            FieldCode = ElementProperties.ASSIGNMENT_BASE_IMAGE_NAME;
        }
        #endregion

        /// <summary>
        /// Each instance owns its own string filter on "baseImage.name". That filter produces the
        /// criterion instead of the three-field logic inherited from the base.
        /// </summary>
        private readonly InnerAssignmentBaseImageNameQueryFilter innerFilter = new InnerAssignmentBaseImageNameQueryFilter();

        /// <summary>
        /// Calls the inner filter's ApplyFilter entry point, so the criterion comes from the string
        /// filter on "baseImage.name". The major and minor version paths given to the base are not
        /// consulted here.
        /// </summary>
        public override ICriterion ApplyFilterInternal(ISession session, ICriteria criteria,
                                                       QueryFilterOperator op, object value)
        {
            return innerFilter.ApplyFilter(session, criteria, op, value);
        }

        /// <summary>
        /// Carries only the name path and the same ASSIGNMENT_BASE_IMAGE_NAME code as its owner,
        /// and sets no page getter of its own.
        /// </summary>
        public class InnerAssignmentBaseImageNameQueryFilter : StringQueryFilter
        {
            public InnerAssignmentBaseImageNameQueryFilter() :
                base("baseImage.name", ElementProperties.ASSIGNMENT_BASE_IMAGE_NAME)
            {
            }
        }
    }

    /// <summary>
    /// Assigment task name filter
    /// </summary>
    [QueryFilterType(ElementProperties.ASSIGNMENT_TASK_NAME)]
    public class AssignmentTaskNameQueryFilter : CodeQueryFilter
    {
        #region c-tor
        /// <summary>
        /// Task name uses the code-type base rather than the string base. TaskNameQueryFilter does
        /// the same on the task's own "name".
        /// </summary>
        public AssignmentTaskNameQueryFilter()
            : base("task.name", ElementProperties.ASSIGNMENT_TASK_NAME)
        {
            PageGetter = new AssignmentPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// Assigment BI version filter
    /// </summary>
    [QueryFilterType(ElementProperties.ASSIGNMENT_BASE_IMAGE_VERSION)]
    public class AssignmentBaseImageVersionQueryFilter : AssignmentBaseImageQueryFilter
    {
        #region c-tor
        /// <summary>
        /// As with the name filter, the inherited constructor sets up the base-image paths and page
        /// getter before FieldCode is switched to ASSIGNMENT_BASE_IMAGE_VERSION.
        /// </summary>
        public AssignmentBaseImageVersionQueryFilter()
        {
            FieldCode = ElementProperties.ASSIGNMENT_BASE_IMAGE_VERSION;
        }
        #endregion

        private readonly InnerAssignmentBaseImageVersionQueryFilter innerFilter = new InnerAssignmentBaseImageVersionQueryFilter();

        public override ICriterion ApplyFilterInternal(ISession session, ICriteria criteria,
                                                       QueryFilterOperator op, object value)
        {
            // Calls the inner filter's ApplyFilterInternal directly, unlike the name filter above,
            // which goes through ApplyFilter. The inner image-version filter holds the name, major
            // and minor paths and produces the criterion.
            return innerFilter.ApplyFilterInternal(session, criteria, op, value);
        }


        public class InnerAssignmentBaseImageVersionQueryFilter : ImageVersionQueryFilter
        {
            public InnerAssignmentBaseImageVersionQueryFilter()
                : base("baseImage.name", "baseImage.majorVersion", "baseImage.minorVersion", ElementProperties.ASSIGNMENT_BASE_IMAGE_VERSION)
            {
            }
        }
    }

    /// <summary>
    /// cvd name filter
    /// </summary>
    [QueryFilterType(ElementProperties.ASSIGNMENT_CVD_NAME)]
    public class AssignmentCvdNameQueryFilter : StringQueryFilter
    {
        #region c-tor
        /// <summary>
        /// CVD name here and CVD id below both read through the "pvd" path.
        /// </summary>
        public AssignmentCvdNameQueryFilter()
            : base("pvd.name", ElementProperties.ASSIGNMENT_CVD_NAME)
        {
            PageGetter = new AssignmentPageGetter(this);
        }
        #endregion
    }
    
    /// <summary>
    /// assignment is obsolete filter
    /// </summary>
    [QueryFilterType(ElementProperties.ASSIGNMENT_OBSOLETE)]
    public class AssignmentObsoleteQueryFilter : BoolQueryFilter
    {
        #region c-tor
        public AssignmentObsoleteQueryFilter()
            : base("obsolete", ElementProperties.ASSIGNMENT_OBSOLETE)
        {
            PageGetter = new AssignmentPageGetter(this);
        }
        #endregion
    }
    
    /// <summary>
    /// Assigment cvd id filter
    /// </summary>
    [QueryFilterType(ElementProperties.ASSIGNMENT_CVD_ID)]
    public class AssignmentCvdIdQueryFilter : NumericQueryFilter
    {
        #region c-tor
        public AssignmentCvdIdQueryFilter()
            : base("pvd.id", ElementProperties.ASSIGNMENT_CVD_ID)
        {
            PageGetter = new AssignmentPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// Assigment task id filter
    /// </summary>
    [QueryFilterType(ElementProperties.ASSIGNMENT_TASK_ID)]
    public class AssignmentTaskIdQueryFilter : NumericQueryFilter
    {
        #region c-tor
        /// <summary>
        /// Restricts assignments by the id of their linked task.
        /// </summary>
        public AssignmentTaskIdQueryFilter()
            : base("task.id", ElementProperties.ASSIGNMENT_TASK_ID)
        {
            PageGetter = new AssignmentPageGetter(this);
        }

        #endregion
    }

    /// <summary>
    /// Assigment status filter (Numeric)
    /// </summary>
    [QueryFilterType(ElementProperties.ASSIGNMENT_STATUS)]
    public class AssignmentStatusQueryFilter : ThreeFieldsQueryFilter
    {
        #region c-tor
        /// <summary>
        /// The three-field base receives "id", "status" and the container's download and upload
        /// percentages, and the page getter is the status-specific one. The criterion itself is
        /// built only from the status value, in ApplyFilterInternal below.
        /// </summary>
        public AssignmentStatusQueryFilter()
            : base("id", "status", "container.downloadTotalPercentage", "container.uploadTotalPercentage", ElementProperties.ASSIGNMENT_STATUS)
        {
            PageGetter = new AssignmentStatusPageGetter(this);
        }
        #endregion

        /// <summary>
        /// A private numeric filter on "status". It gives itself an AssignmentPageGetter, separate
        /// from the outer filter's AssignmentStatusPageGetter.
        /// </summary>
        private readonly AssignmentStatusInnerQueryFilter innerFilter = new AssignmentStatusInnerQueryFilter();

        public override ICriterion ApplyFilterInternal(ISession session, ICriteria criteria,
                                                       QueryFilterOperator op, object value)
        {
            // The value is compared as a number against "status" alone; the percentage paths do
            // not enter the criterion.
            return innerFilter.ApplyFilter(session, criteria, op, value);
        }

        private sealed class AssignmentStatusInnerQueryFilter : NumericQueryFilter
        {
            public AssignmentStatusInnerQueryFilter() :
                base("status", ElementProperties.ASSIGNMENT_STATUS)
            {
                PageGetter = new AssignmentPageGetter(this);
            }
        }
    }
 }
