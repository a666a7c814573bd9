/*
 * Maps task columns to typed query filters on the task's own properties. Each constructor passes a
 * path and its attribute's ElementProperties code to the base, then attaches a TaskInfoPageGetter
 * built from the new filter. Name and status type use the code-type base, while status text,
 * entity and user name are plain strings. Progress is numeric and start and end times are
 * date-times.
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
    /// task id failter
    /// </summary>
    [QueryFilterType(ElementProperties.TASK_ID)]
    public class TaskIdQueryFilter : NumericQueryFilter
    {
        #region c-tor
        public TaskIdQueryFilter()
            : base("id", ElementProperties.TASK_ID)
        {
            PageGetter = new TaskInfoPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// Task name filter.
    /// </summary>
    [QueryFilterType(ElementProperties.TASK_NAME)]
    public class TaskNameQueryFilter : CodeQueryFilter
    {
        #region c-tor
        /// <summary>
        /// The assignment task-name filter uses the same code-type base through "task.name".
        /// </summary>
        public TaskNameQueryFilter()
            : base("name", ElementProperties.TASK_NAME)
        {
            PageGetter = new TaskInfoPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// task status type failter
    /// </summary>
    [QueryFilterType(ElementProperties.TASK_STATUS_TYPE)]
    public class TaskStatusTypeQueryFilter : CodeQueryFilter
    {
        #region c-tor
        /// <summary>
        /// Status type reads "statusCode", a different property from the "status" text matched by
        /// TaskStatusQueryFilter below.
        /// </summary>
        public TaskStatusTypeQueryFilter()
            : base("statusCode", ElementProperties.TASK_STATUS_TYPE)
        {
            PageGetter = new TaskInfoPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// task status filter
    /// </summary>
    [QueryFilterType(ElementProperties.TASK_STATUS)]
    public class TaskStatusQueryFilter : StringQueryFilter
    {
        #region c-tor
        public TaskStatusQueryFilter()
            : base("status", ElementProperties.TASK_STATUS)
        {
            PageGetter = new TaskInfoPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// task Entity filter
    /// </summary>
    [QueryFilterType(ElementProperties.TASK_ENTITY)]
    public class TaskEntityQueryFilter : StringQueryFilter
    {
        #region c-tor
        /// <summary>
        /// The entity column is matched as a string.
        /// </summary>
        public TaskEntityQueryFilter()
            : base("entity", ElementProperties.TASK_ENTITY)
        {
            PageGetter = new TaskInfoPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// task progress filter
    /// </summary>
    [QueryFilterType(ElementProperties.TASK_PROGRESS)]
    public class TaskProgressQueryFilter : NumericQueryFilter
        
    {
        #region c-tor
        /// <summary>
        /// The progress column maps to the "percentage" property and is compared as a number.
        /// </summary>
        public TaskProgressQueryFilter()
            : base("percentage", ElementProperties.TASK_PROGRESS)
        {
            PageGetter = new TaskInfoPageGetter(this);
        }
        #endregion
    }
    
    /// <summary>
    /// task start-time filter
    /// </summary>
    [QueryFilterType(ElementProperties.TASK_START_TIME)]
    public class TaskStartTimeQueryFilter : DateTimeQueryFilter
    {
        #region c-tor
        /// <summary>
        /// Start and end time below are separate date-time columns on the task.
        /// </summary>
        public TaskStartTimeQueryFilter()
            : base("startTime", ElementProperties.TASK_START_TIME)
        {
            PageGetter = new TaskInfoPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// task end-time filter
    /// </summary>
    [QueryFilterType(ElementProperties.TASK_END_TIME)]
    public class TaskEndTimeQueryFilter : DateTimeQueryFilter
    {
        #region c-tor
        public TaskEndTimeQueryFilter()
            : base("endTime", ElementProperties.TASK_END_TIME)
        {
            PageGetter = new TaskInfoPageGetter(this);
        }
        #endregion
    }

    /// <summary>
    /// task username filter
    /// </summary>
    [QueryFilterType(ElementProperties.TASK_USER)]
    public class TaskUserNameQueryFilter : StringQueryFilter
    {
        #region c-tor
        /// <summary>
        /// User name is matched on the task's "username" property; the assignment user-name filter
        /// reaches it as "task.username".
        /// </summary>
        public TaskUserNameQueryFilter()
            : base("username", ElementProperties.TASK_USER)
        {
            PageGetter = new TaskInfoPageGetter(this);
        }
        #endregion
    }
}
