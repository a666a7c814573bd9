/*
 * Exceptions for scheduled jobs and report generation. Each constructor formats its arguments into
 * a fixed message with string.Format and passes it to the base constructor, so none of them
 * carries an inner exception. They all derive directly from Exception, so a handler must name each
 * type or catch Exception itself. string.Format is called without a format provider, so values are
 * formatted in the current culture, and a null argument is inserted as empty text.
 */
using System;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Common.Exceptions
{

    /// <summary>
    /// Both names are inserted verbatim, so a null job name gives "There is already a job name  of
    /// group g in database".
    /// </summary>
    public class ScheduleJobKeyDuplicateException : Exception
    {
        public ScheduleJobKeyDuplicateException(string jobName, string groupname)
            :base(string.Format("There is already a job name {0} of group {1} in database", jobName, groupname))
        {
        }
    }

    public class RescheduleJobTypeNotMatchException:Exception
    {
        /// <summary>
        /// A Type is formatted as its full name, so origin typeof(string) and newer typeof(int)
        /// give "The type in db is System.String but the reschedule job type is System.Int32".
        /// </summary>
        public RescheduleJobTypeNotMatchException(Type origin, Type newer)
            : base(string.Format("The type in db is {0} but the reschedule job type is {1}", origin, newer))
        {
        }
    }


    public class UnknownSchedulerUnitException:Exception
    {
        public UnknownSchedulerUnitException(string unit) :
            base(string.Format("unknown report scheduleunit {0}",unit))
        {
        }
    }

    public class ElementMissingInScheduleContextException:Exception
    {
        /// <summary>
        /// The dictionary appears only through its ToString result, so the message lists its
        /// entries only if the implementation overrides ToString; a plain Dictionary&lt;string,
        /// object&gt; prints its type name.
        /// </summary>
        public ElementMissingInScheduleContextException(string element, System.Collections.Generic.IDictionary<string, object> mirageContext)
            : base(string.Format("{0} not found in {1}",element,mirageContext))
        {
        }
    }

    public class UnSupportedReportTypeException:Exception
    {
        /// <summary>
        /// An enum value is printed by its member name, and a numeric value with no defined member
        /// is printed as the number.
        /// </summary>
        public UnSupportedReportTypeException(ReportType type)
            : base(string.Format("unsupported report type {0}", type))
        {
        }
    }

    public class UnSupportedScheduleDurationException : Exception
    {
        public UnSupportedScheduleDurationException(ReportDuration duration):
            base(string.Format("unsupported schedule unit {0}", duration))
        {
        }
    }

    public class UnableToSaveReportException : Exception
    {
        public UnableToSaveReportException(string filePath) :
            base(string.Format("unable to save report into file {0}", filePath))
        {
        }
    }

    public class UnableToFetchReportException : Exception
    {
        public UnableToFetchReportException(string filePath , string type) :
            base(string.Format("unable to fetch report file {0} into report type {1}", filePath, type))
        {
        }
    }

    public class ScheduleJobNotExistedException:Exception
    {
        public ScheduleJobNotExistedException(string jobName, string groupName) :
            base(string.Format("job {0} of group {1} not existed", jobName, groupName))
        {
        }
    }

    public class ScheduleReportContainerMissingException : Exception
    {
        public ScheduleReportContainerMissingException(int containerId) :
            base(string.Format("report container id {0} not found", containerId))
        {
        }
    }

    public class ScheduleReportInstanceInitializationFailException : Exception
    {
        public ScheduleReportInstanceInitializationFailException(int containerId) :
            base(string.Format("fail to initial report instance of container id {0}", containerId))
        {
        }
    }

    public class ScheduleReportContainerSettingError : Exception
    {
        public ScheduleReportContainerSettingError(int containerid, string error) :
            base(string.Format("report container id {0} has invalid settings:{1}", containerid,error))
        {
        }
    }
}
