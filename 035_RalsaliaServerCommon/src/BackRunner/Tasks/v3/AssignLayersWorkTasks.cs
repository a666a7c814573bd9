using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState;
using Ralsalia.Server.Common.BackRunner.Tasks.v3.Environments;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Stores;

namespace Ralsalia.Server.Common.BackRunner.Tasks.v3
{
    /// <summary>
    /// Assigns base layers to CVDs, each base layer (by database id) to its set of CVDs.
    /// </summary>
    [SerializableWorkTask(WorkTasks.AssignBiTask)]
    public class AssignBiWorkTask : StateTableWorkTask<AssignLayersEnvironment>
    {
        internal static readonly IDictionary<TaskState, StateAndProgress> taskFsm = new Dictionary<TaskState, StateAndProgress>
        {
            { TaskState.Starting, new InvisibleState { NextState = TaskState.SetLayersInfo } },
            { TaskState.SetLayersInfo, new InvisibleState { NextState = TaskState.UpdateDbObjects } },
            // The work task ends here, leaving the task to its assignments: the state stays where
            // it is rather than go to Completed, which would close the task.
            { TaskState.UpdateDbObjects, new InvisibleState { NextState = TaskState.UpdateDbObjects } },
            { TaskState.Completed, new InvisibleState { NextState = TaskState.Completed } },
            { TaskState.Canceled, new StateAndProgress { NextState = TaskState.Canceled, ProgressString = ManagementStrings.Canceled(), EndProgress = 100, IsDbVisible = true } },
            { TaskState.Failed, new StateAndProgress { NextState = TaskState.Failed, ProgressString = ManagementStrings.Failed(), EndProgress = 100, IsDbVisible = true } }
        };

        public AssignBiWorkTask(IServerCommonEnvironment serverCommonEnvironment, TaskId taskId, IEnumerable<AssignmentData> assignmentPairs, AssignBiType assignBiType, AssignBiFlags flags)
            : this(new TaskEnvironment(null, serverCommonEnvironment), CreateTaskString(taskId, assignmentPairs, assignBiType, flags))
        {
            TaskID = taskId;
        }

        private static string CreateTaskString(TaskId taskId, IEnumerable<AssignmentData> assignmentPairs, AssignBiType assignBiType, AssignBiFlags flags)
        {
            List<AssignmentData> pairs = assignmentPairs.ToList();
            return new AssignBiSerializedState
            {
                taskId = taskId,
                state = TaskState.Starting,
                executionPath = MoveStateCode.MoveDefaultPath,
                assignBiType = assignBiType,
                assignmentPairs = pairs,
                currentIterationCvdIds = new List<PvdId>(),
                lastIterationCvdIds = new List<PvdId>(),
                iterationSize = pairs.Sum(p => p.cvdIds.Count),
                assignmentFlags = flags
            }.Serialize();
        }

        public AssignBiWorkTask(ITaskEnvironment env, string data)
            : base(env, data, taskFsm)
        {
        }

        protected override AssignLayersEnvironment CreateEnvironment(ITaskEnvironment env, ExecutionCallback onComplete)
        {
            IServerCommonEnvironment server = env.ServerCommonEnvironment;
            AssignLayersEnvironment environment = null;
            environment = new AssignLayersEnvironment(server, data =>
            {
                AssignBiSerializedState state = new TaskSerializedStateToLatestUpgrader().SafeDeserializeAssignBiFromPreviousVersion(server, data);
                environment.AssignBiType = state.assignBiType;
                environment.Flags = state.assignmentFlags;
                environment.AssignedCvds = session => Assigned(server, session, state.assignmentPairs);
                return state;
            }, onComplete);
            return environment;
        }

        private static IList<AssignLayersEnvironment.Assigned> Assigned(IServerCommonEnvironment server, ISession session, IEnumerable<AssignmentData> pairs)
        {
            var assigned = new List<AssignLayersEnvironment.Assigned>();
            foreach (AssignmentData pair in pairs)
            {
                BaseImage layer = server.CommonStorageOperations.GetBaseImage(session, pair.biid);
                for (int i = 0; i < pair.cvdIds.Count; i++)
                {
                    assigned.Add(new AssignLayersEnvironment.Assigned
                    {
                        CvdId = pair.cvdIds[i],
                        BaseImage = layer,
                        Domain = pair.domainInfos == null || i >= pair.domainInfos.Count ? null : pair.domainInfos[i]
                    });
                }
            }
            return assigned;
        }
    }

    /// <summary>
    /// Assigns to CVDs a new base layer (or none, keeping theirs) with app layers added and
    /// removed.
    /// </summary>
    [SerializableWorkTask(WorkTasks.AssignBiV2Task)]
    public class AssignBiV2WorkTask : StateTableWorkTask<AssignLayersEnvironment>
    {
        public AssignBiV2WorkTask(IServerCommonEnvironment serverCommonEnvironment, TaskId taskId, AssignmentDataV2 assignmentData, AssignBiType assignBiType, AssignBiFlags flags)
            : this(new TaskEnvironment(null, serverCommonEnvironment), new AssignBiV2SerializedState
            {
                taskId = taskId,
                state = TaskState.Starting,
                executionPath = MoveStateCode.MoveDefaultPath,
                assignBiType = assignBiType,
                assignmentData = assignmentData,
                migrateFlags = flags
            }.Serialize())
        {
            TaskID = taskId;
        }

        public AssignBiV2WorkTask(ITaskEnvironment env, string data)
            : base(env, data, AssignBiWorkTask.taskFsm)
        {
        }

        protected override AssignLayersEnvironment CreateEnvironment(ITaskEnvironment env, ExecutionCallback onComplete)
        {
            IServerCommonEnvironment server = env.ServerCommonEnvironment;
            AssignLayersEnvironment environment = null;
            environment = new AssignLayersEnvironment(server, data =>
            {
                AssignBiV2SerializedState state = AssignBiV2SerializedState.Deserialize(data);
                environment.AssignBiType = state.assignBiType;
                environment.Flags = state.migrateFlags;
                environment.AssignedCvds = session => Assigned(server, session, state.assignmentData);
                return state;
            }, onComplete);
            return environment;
        }

        private static IList<AssignLayersEnvironment.Assigned> Assigned(IServerCommonEnvironment server, ISession session, AssignmentDataV2 data)
        {
            var operations = server.CommonStorageOperations;
            BaseImage layer = data.biid == 0 ? null : operations.GetBaseImage(session, data.biid);
            IList<BaseImage> added = data.addedLayers.Select(id => operations.GetBaseImage(session, id)).ToList();
            IList<BaseImage> removed = data.removedLayers.Select(id => operations.GetBaseImage(session, id)).ToList();
            return data.cvdPairs.Select(pair => new AssignLayersEnvironment.Assigned
            {
                CvdId = pair.PvdId, Domain = pair.DomainInfo, BaseImage = layer, Added = added, Removed = removed
            }).ToList();
        }
    }
}
