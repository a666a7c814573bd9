/*
 * Turns TimelineInfo entries into display values for a device history: progress, description, type
 * label, status text and an id string. Each method switches on info.Type and casts info to the
 * subclass for that type, so the Type value and the runtime class must agree or the cast throws.
 * Most labels come from L10NUtils, which looks up an enum value's name as a property of the
 * DeviceInfo resource class; a name without a matching property gives an empty string, not an
 * error. GetProgress, GetDescription, GetTaskStatus and GetHistoryId throw
 * ArgumentOutOfRangeException for any timeline type they don't list, while GetType falls back to a
 * name lookup.
 */
using System;
using System.Text;
using System.Threading.Tasks;

using Ralsalia.Management.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Resources;

namespace Web.Management.Core.History
{
    public class Helper
    {
        /// <summary>
        /// Only the two resource-string helpers use this logger, and they write to it only at debug
        /// level.
        /// </summary>
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(Helper));

        /// <summary>
        /// Audit events, events, snapshots and alarms always report a fixed 100. Assignments, tasks
        /// and data transactions pass through the progress value they carry.
        /// </summary>
        public static long GetProgress(TimelineInfo info)
        {
            switch (info.Type)
            {
                case TimelineType.AuditEvent:
                    return 100;
                case TimelineType.Event:
                    return 100;
                case TimelineType.Assignment:
                    return ((TimelineAssignmentInfo)info).Progress;
                case TimelineType.Task:
                    return ((TimelineTaskInfo)info).Progress;
                case TimelineType.DataTransaction:
                   return  ((TimelineDataTransactionInfo)info).Progress;
                case TimelineType.Snapshot:
                    return 100;
                case TimelineType.Alarm:
                    return 100;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
        
        /// <summary>
        /// Each timeline type draws its text from a different source: a message looked up by audit
        /// operation code, the event's short description string, the assignment's own name, or a
        /// localized resource string.
        /// </summary>
        public static string GetDescription(TimelineInfo info)
        {
            switch (info.Type)
            {
                case TimelineType.AuditEvent:
                    return EventCode.GetAuditEventMessage(((TimelineAuditEventInfo)info).OperationCode.Id);
                case TimelineType.Event:
                    return ((TimelineEventInfo)info).ShortDescriptionCode.String;
                case TimelineType.Assignment:
                    return ((TimelineAssignmentInfo)info).Name;
                case TimelineType.Task:
                    return GetTaskNameResourceString(((TimelineTaskInfo)info).Name);
                case TimelineType.DataTransaction:
                    TimelineDataTransactionInfo dataTransactionInfo = (TimelineDataTransactionInfo)info;
                    // DayZero gets a fixed resource string, and SteadyState formats the machine
                    // version into a template. Any other transaction type goes through
                    // GetTransactionTypeResourceString, which returns an empty string if the
                    // lookup throws.
                    switch(dataTransactionInfo.TransactionType)
                    {
                        case TransactionType.DayZero:
                            return Web.Common.L10n.DeviceInfo.EndpointCentralization;
                        case TransactionType.SteadyState:
                            return string.Format(Web.Common.L10n.DeviceInfo.SteadyStateDesc, ((TimelineDataTransactionInfo)info).MachineVersion);
                        default:
                            return GetTransactionTypeResourceString(dataTransactionInfo.TransactionType);
                    }
                case TimelineType.Snapshot:
                    return string.Format(Web.Common.L10n.DeviceInfo.SnapshotDesc, ((TimelineSnapshotInfo)info).MachineVersion);
                case TimelineType.Alarm:
                    TimelineAlarmInfo alarmInfo = (TimelineAlarmInfo)info;
                    // The display text comes from assigning the alarm's code to CodeValue and then
                    // reading DisplayStringValue back from the same instance.
                    Ralsalia.Management.Common.DisplayEnum.AlarmTypeStringEnum alarmTypeString = new Ralsalia.Management.Common.DisplayEnum.AlarmTypeStringEnum();
                    alarmTypeString.CodeValue = alarmInfo.AlarmType;
                    return alarmTypeString.DisplayStringValue;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        public static string GetType(TimelineInfo info)
        {
            switch (info.Type)
            {
                case TimelineType.DataTransaction:
                    TimelineDataTransactionInfo dataTransactionInfo = (TimelineDataTransactionInfo)info;
                    // Only SteadyState and DayZero get a label of their own. Every other
                    // transaction type shares the single DownloadTransaction label.
                    if (dataTransactionInfo.TransactionType == TransactionType.SteadyState ||
                        dataTransactionInfo.TransactionType == TransactionType.DayZero)
                    {
                        return GetTransactionTypeResourceString(dataTransactionInfo.TransactionType);
                    }
                    else
                    {
                      return Web.Common.L10n.DeviceInfo.DownloadTransaction;
                    }
                case TimelineType.Assignment:
                    // The stored integer is cast to AssignmentType, and that enum name becomes the
                    // resource property name. A value with no named member turns into digits,
                    // which match no property, so the result is an empty string.
                    return Localization.L10NUtils.GetString(typeof(Web.Common.L10n.DeviceInfo), ((AssignmentType)((TimelineAssignmentInfo)info).AssignmentType).ToString());
                default:
                    // The timeline type's own name is the lookup key; for example,
                    // TimelineType.Snapshot reads the property "Snapshot" from DeviceInfo.
                    return Localization.L10NUtils.GetString(typeof(Web.Common.L10n.DeviceInfo), info.Type.ToString());
            }
        }

        /// <summary>
        /// Events, data transactions and alarms return at once with a label built from their own
        /// enum. The remaining types only pick a TaskStatusCode and share the single lookup after
        /// the switch.
        /// </summary>
        public static string GetTaskStatus(TimelineInfo info)
        {
            TaskStatusCode taskCode;
            switch (info.Type)
            {
                case TimelineType.AuditEvent:
                    taskCode = TaskStatusCode.Done;
                    break;
                case TimelineType.Event:
                    // Severity is narrowed to a byte before it is cast to EventSeverity, so only
                    // its low eight bits decide the label.
                    EventSeverity eventSeverity = (EventSeverity)((byte)((TimelineEventInfo)info).Severity);
                    return Localization.L10NUtils.GetString(typeof(Web.Common.L10n.DeviceInfo), eventSeverity.ToString());
                case TimelineType.Assignment:
                    taskCode = GetAsTaskStatusCode((AssignmentStatus)((TimelineAssignmentInfo)info).Status);
                    break;
                case TimelineType.Task:
                    taskCode = ((TimelineTaskInfo)info).StatusCode;
                    break;
                case TimelineType.DataTransaction:
                    Ralsalia.Common.ServerError serverError = ((TimelineDataTransactionInfo)info).Status;
                    return Localization.L10NUtils.GetString(typeof(Web.Common.L10n.DeviceInfo), serverError.ToString());
                case TimelineType.Snapshot:
                    taskCode = TaskStatusCode.Done;
                    break;
                case TimelineType.Alarm:
                    // An alarm counts as open for as long as it has no end time.
                    AlarmStatus status = info.EndTime == null ? AlarmStatus.Open : AlarmStatus.Closed;
                    return Localization.L10NUtils.GetString(typeof(Web.Common.L10n.DeviceInfo), status.ToString());
                default:
                    throw new ArgumentOutOfRangeException();
            }
            return Localization.L10NUtils.GetString(typeof(Web.Common.L10n.DeviceInfo), taskCode.ToString());
        }

        /// <summary>
        /// Every id is formatted with "G", except snapshots, which have no id of their own and use
        /// their machine version instead.
        /// </summary>
        public static string GetHistoryId(TimelineInfo info)
        {
            switch (info.Type)
            {
                case TimelineType.AuditEvent:
                    return ((TimelineAuditEventInfo)info).Id.ToString("G");
                case TimelineType.Event:
                    return ((TimelineEventInfo)info).Id.Id.ToString("G");
                case TimelineType.Assignment:
                    return ((TimelineAssignmentInfo)info).Id.ToString("G");
                case TimelineType.Task:
                    return ((TimelineTaskInfo)info).TaskId.Id.ToString("G");
                case TimelineType.DataTransaction:
                    return ((TimelineDataTransactionInfo)info).TransactionId.ToString("G");
                case TimelineType.Snapshot:
                    // For example, Major 3 and Minor 7 give "3.7". Two snapshots that differ only
                    // past the minor number produce the same string.
                    return ((TimelineSnapshotInfo)info).MachineVersion.Major + "." + ((TimelineSnapshotInfo)info).MachineVersion.Minor;
                case TimelineType.Alarm:
                    return ((TimelineAlarmInfo)info).ID.ToString("G");
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// The enum is narrowed to a byte for the display-enum lookup. Any exception is swallowed
        /// and logged only when debug logging is on, so callers get an empty string instead of a
        /// failure.
        /// </summary>
        public static string GetTransactionTypeResourceString(TransactionType transactionType)
        {
            string transactionTypeString = String.Empty;
            try
            {                
                Ralsalia.Management.Common.DisplayEnum.TransactionTypeStringEnum transactionTypeStringEnum = new Ralsalia.Management.Common.DisplayEnum.TransactionTypeStringEnum();
                transactionTypeString = transactionTypeStringEnum.ToString((byte)transactionType);
            }
            catch (Exception e)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Failed to get transaction type resource string", e);
                }
            }
            return transactionTypeString;
        }

        /// <summary>
        /// This follows the same pattern as GetTransactionTypeResourceString: a byte code, then a
        /// display-enum lookup, with an empty string on any exception.
        /// </summary>
        public static string GetTaskNameResourceString(TaskName taskName)
        {
            string taskNameString = String.Empty;
            try
            {
                Ralsalia.Management.Common.DisplayEnum.TaskNameStringEnum taskNameStringEnum = new Ralsalia.Management.Common.DisplayEnum.TaskNameStringEnum();
                taskNameString = taskNameStringEnum.ToString((byte)taskName);
            }
            catch (Exception e)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Failed to get task name resource string", e);
                }
            }
            return taskNameString;
        }

        public static bool IsSteadyState(TimelineInfo info)
        {
            // The type check runs first, and && stops evaluation there, so the cast is only
            // attempted on data transaction entries and cannot throw for other types.
            return info.Type == TimelineType.DataTransaction &&
                    ((TimelineDataTransactionInfo)info).TransactionType == TransactionType.SteadyState;
        }

        public static bool IsDayZero(TimelineInfo info)
        {
            return info.Type == TimelineType.DataTransaction &&
                    ((TimelineDataTransactionInfo)info).TransactionType == TransactionType.DayZero;
        }

        /// <summary>
        /// Assignment states collapse onto task status codes so both kinds share one set of labels.
        /// Throttled and waiting for the layer copy count as running, blocked and rejected as
        /// failed. Unlisted values (Total) throw with the value's name.
        /// </summary>
        public static TaskStatusCode GetAsTaskStatusCode(AssignmentStatus assignmentStatus)
        {
            switch (assignmentStatus)
            {
                case AssignmentStatus.Pending: 
                case AssignmentStatus.Committing: 
                case AssignmentStatus.Downloading:
                case AssignmentStatus.Throttled:
                case AssignmentStatus.PendingBiCopy:
                    return TaskStatusCode.Running;
                case AssignmentStatus.Done:
                    return TaskStatusCode.Done;
                case AssignmentStatus.Rejected:
                case AssignmentStatus.Blocked:
                    return TaskStatusCode.Failed;
                case AssignmentStatus.Cancelled:
                    return TaskStatusCode.Canceled;
                default:
                    throw new ArgumentException(assignmentStatus.ToString());
            }
        }
    }
}
