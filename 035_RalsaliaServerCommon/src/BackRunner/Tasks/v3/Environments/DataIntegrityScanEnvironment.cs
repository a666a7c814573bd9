/*
 * Holds the serialized state and the settings shared by every step of the recurring data-integrity
 * scan. One instance implements the environment interface of each step, so the rescheduling,
 * marking, candidate-finding and enqueueing steps all read and write the same
 * DataIntegritySerializableState. Settings are read from ConfigEnvironment on each access, and
 * helpers such as the reports store and task creator are built on demand from the server
 * environment and the work-queue scheduler. Deserialize must be called before any state-backed
 * member is used.
 */
using Ralsalia.Common;
using Ralsalia.Common.Actions;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments;
using DataIntegrity = Ralsalia.Server.Common.BackRunner.TaskEnvironments.DataIntegrity;
using Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState;
using Ralsalia.Server.Common.BackRunner.TaskSteps;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Management.Server;
using Ralsalia.Server.Common.Management.Server.Server;
using Ralsalia.Server.Common.Reports;
using Ralsalia.Server.Common.Stores;

namespace Ralsalia.Server.Common.BackRunner.Tasks.v3.Environments
{
    public class DataIntegrityScanEnvironment : StepExecutionEventHandler,
                                       IScheduleNextRunStepEnvironment,
                                       DataIntegrity.IMarkNotScannedCvdsStepEnvironment,
                                       DataIntegrity.IFindCandidatesForLightIntegrityStepEnvironment,
                                       DataIntegrity.IScheduleLightIntegrityScanStepEnvironment,
                                       DataIntegrity.IFindCandidatesForCvdIntegrityStepEnvironment,
                                       DataIntegrity.IScheduleCvdIntegrityStepEnvironment
    {
        /// <summary>
        /// Null until Deserialize runs; TaskId, State, CvdIds and ExecutionPath all read through
        /// it.
        /// </summary>
        DataIntegritySerializableState taskState;
        private readonly IWorkQueueScheduler workQueueScheduler;


        /// <summary>
        /// onComplete goes to the base event handler; the work task passes its RunStateMachine
        /// here, so step results drive its state changes.
        /// </summary>
        public DataIntegrityScanEnvironment(IServerCommonEnvironment serverCommonEnvironment, IWorkQueueScheduler workQueueScheduler, ExecutionCallback onComplete)
            : base(onComplete)
        {
            this.workQueueScheduler = workQueueScheduler;
            ServerCommonEnvironment = serverCommonEnvironment;
        }

        public void Deserialize(string data)
        {
            taskState = DataIntegritySerializableState.Deserialize(data);
        }

        public string Serialize()
        {
            return taskState.Serialize();
        }

        public TaskId TaskId { get { return taskState.taskId; } }
        public TaskState State { get { return taskState.state; } set { taskState.state = value; } }

        public IServerCommonEnvironment ServerCommonEnvironment { get; private set ; }
        
        /// <summary>
        /// Looked up under dataIntegrityRescheduleInterval on every access, with 300000 passed to
        /// the lookup as the fallback.
        /// </summary>
        public long ExecuteInMs
        {
            get { return ConfigEnvironment.GetConfigNumericLong("dataIntegrityRescheduleInterval", 300000L); }
        }

        #region DataIntegrity.IScheduleCvdIntegrityStepEnvironment

        /// <summary>
        /// The total cap and the per-volume cap below are both looked up on every access, with
        /// fallbacks of 5 and 1.
        /// </summary>
        public int ConfigTotalCvdIntegrityTasksLimit
        {
            get
            {
                return ConfigEnvironment.GetConfigNumericInt("totalCvdIntegrityTasksSpawnLimit", 5);
            }
        }

        public int ConfigTotalCvdIntegrityTasksPerVolumeLimit
        {
            get
            {
                return ConfigEnvironment.GetConfigNumericInt("totalCvdIntegrityTasksPerVolumeSpawnLimit", 1);
            }
        }

        /// <summary>
        /// Builds a new ReportsStore on each access, which in turn builds a new TaskCreator through
        /// the property below.
        /// </summary>
        public IReportsStore ReportsStore
        {
            get { return new Management.Server.Server.Modules.ReportsStore(new ReportProvider(ServerCommonEnvironment), new Management.Server.Server.Modules.ReportConverterProvider(), ServerCommonEnvironment, TaskCreator); }
        }

        public string ReportsUsername
        {
            get { return ManagementStrings.System(); }
        }

        /// <summary>
        /// Passes the user name before the Cvd name to ManagementStrings.CvdIntegrityReport, the
        /// reverse of this method's own parameter order.
        /// </summary>
        public string GenerateReportName(string cvdName, string userName)
        {
            return ManagementStrings.CvdIntegrityReport (userName, cvdName);
        }

        /// <summary>
        /// Returns a new TaskCreator on every read, bound to the scheduler given to the
        /// constructor.
        /// </summary>
        public ITaskCreator TaskCreator
        {
            get
            {
                return new TaskCreator(ServerCommonEnvironment, workQueueScheduler);
            }
        }
        #endregion

        #region DataIntegrity.IScheduleLightIntegrityScanStepEnvironment

        /// <summary>
        /// Light-scan caps, with fallbacks of 10 in total and 2 per volume.
        /// </summary>
        public int ConfigTotalLightIntegrityTasksLimit
        {
            get { return ConfigEnvironment.GetConfigNumericInt("totalLightCvdIntegrityTasksSpawnLimit", 10); }
        }

        public int ConfigTotalLightIntegrityTasksPerVolumeLimit
        {
            get { return ConfigEnvironment.GetConfigNumericInt("totalLightCvdIntegrityTasksPerVolumeSpawnLimit", 2); }
        }
        #endregion
        #region DataIntegrity.IMarkNotScannedCvdsStepEnvironment

        /// <summary>
        /// Kept inside the serialized state, so the list travels with the task through Serialize
        /// and Deserialize.
        /// </summary>
        public System.Collections.Generic.IList<PvdId> CvdIds
        {
            get { return taskState.cvdIds; }
            set { taskState.cvdIds = value; }
        }

        /// <summary>
        /// The age threshold here and the rescan interval below are looked up with fallbacks of
        /// 604800000 and 86400000.
        /// </summary>
        public long CvdNotScannedAgeThreshold
        {
            get { return ConfigEnvironment.GetConfigNumericLong("cvdNotScannedAgeThreshold", 604800000L); }
        }

        public long CvdFailedToScanRescanInterval
        {
            get { return ConfigEnvironment.GetConfigNumericLong("cvdFailedToScanRescanInterval", 86400000L); }
        }
       
        #endregion

        /// <summary>
        /// Stored in the serialized state; a task created through CreateTaskString starts with
        /// MoveDefaultPath.
        /// </summary>
        public MoveStateCode ExecutionPath
        {
            get { return taskState.executionPath; }
            set { taskState.executionPath = value; }
        }
    }
}
