using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Management.Server.Server;
using Ralsalia.Server.Common.Management.Server.Server.Validations;
using Ralsalia.Server.Common.MessageQueue;
using Ralsalia.Server.Common.Stores;

namespace Ralsalia.Server.Common.BackRunner.Tasks.v3.Environments
{
    /// <summary>
    /// Environment of assigning layers to CVDs: each CVD is set to get its new base layer (or to
    /// keep the one it is set to) and its app layers with the added ones and without the removed
    /// ones, and each layer the change brings gets a pending assignment under the task; a
    /// migration or provisioning marks the CVD for it, an enforcement with machine cleanup asks for
    /// the cleanup, and the domain each device is to join is kept unless the flags keep the
    /// current one. The devices are woken to take their layers. The task's progress then follows
    /// its assignments, so the work task ends without closing the task.
    /// </summary>
    public class AssignLayersEnvironment : StateTableTaskEnvironment
    {
        private readonly Func<string, TaskSerializableState> read;
        private TaskSerializableState taskState;

        public AssignLayersEnvironment(IServerCommonEnvironment serverCommonEnvironment, Func<string, TaskSerializableState> read, ExecutionCallback onComplete)
            : base(serverCommonEnvironment, onComplete)
        {
            this.read = read;
        }

        protected override TaskSerializableState SavedState
        {
            get { return taskState; }
        }

        public override void Deserialize(string data)
        {
            taskState = read(data);
        }

        /// <summary>
        /// Each assigned CVD with its domain (null to keep its own), new base layer (null to keep
        /// it) and added and removed app layers, as the task keeps them.
        /// </summary>
        public Func<ISession, IList<Assigned>> AssignedCvds { get; set; }

        public AssignBiType AssignBiType { get; set; }

        public AssignBiFlags Flags { get; set; }

        public class Assigned
        {
            public PvdId CvdId;
            public DomainInfo Domain;
            public BaseImage BaseImage;
            public IList<BaseImage> Added = new List<BaseImage>();
            public IList<BaseImage> Removed = new List<BaseImage>();
        }

        protected override TaskExecutionResult RunCustomAction(TaskState state)
        {
            switch (state)
            {
                case TaskState.SetLayersInfo:
                    var devices = new List<Container>();
                    ServerCommonEnvironment.Storage.RunUpdate(s =>
                    {
                        Task task = s.Get<Task>(TaskId.Id);
                        foreach (Assigned assigned in AssignedCvds(s))
                        {
                            Pvd cvd = ServerCommonEnvironment.CommonStorageOperations.GetCvdWithContainer(s, assigned.CvdId, false);
                            if (cvd != null)
                            {
                                Assign(s, task, cvd, assigned);
                                if (cvd.Container != null)
                                {
                                    devices.Add(cvd.Container);
                                }
                            }
                        }
                    });
                    new Management.Server.Server.TaskCreator(ServerCommonEnvironment, null).SendContainerMessage(devices, MessageType.WakeupDevice);
                    return ServerCommonEnvironment.InProgress;
                case TaskState.UpdateDbObjects:
                    new TaskMonitor(ServerCommonEnvironment).RecalculateTaskProgressWithoutBlocked(TaskId);
                    return ServerCommonEnvironment.Completed;
                default:
                    return base.RunCustomAction(state);
            }
        }

        private void Assign(ISession s, Task task, Pvd cvd, Assigned assigned)
        {
            var common = ServerCommonEnvironment.CommonStorageOperations;
            var management = ServerCommonEnvironment.ManagementStorageOperations;
            var data = new CvdAssignmentData(cvd, common.GetCvdActualAppLayers(s, cvd.PvdId), common.GetCvdPendingAppLayers(s, cvd.PvdId),
                assigned.BaseImage, assigned.Added, assigned.Removed);
            management.SetCvdPendingLayers(s, cvd, data.DesiredBaseImage, data.DesiredLayers, cvd.PendingBiRulesId, Flags);
            if (!data.PassiveBaseLayer)
            {
                management.CreateAssignmentAndCancelPrevious(s, cvd, data.DesiredBaseImage, task, AssignmentStatus.Pending);
            }
            foreach (BaseImage layer in data.EffectiveAddedLayers)
            {
                management.CreateAssignment(s, cvd, layer, task, AssignmentStatus.Pending, AssignmentType.AppLayer | AssignmentType.AssignLayer);
            }
            foreach (BaseImage layer in data.EffectiveRemovedLayers)
            {
                management.CreateAssignment(s, cvd, layer, task, AssignmentStatus.Pending, AssignmentType.AppLayer | AssignmentType.RemoveLayer);
            }
            switch (AssignBiType)
            {
                case AssignBiType.Migration:
                    management.SetCvdsPendingMigration(new[] { cvd }, Flags);
                    break;
                case AssignBiType.Provisioning:
                    management.SetCvdsPendingProvisioning(new[] { cvd }, data.DesiredBaseImage == null ? 0 : data.DesiredBaseImage.ByteCount, Flags);
                    break;
                case AssignBiType.EnforceBiWithMCleanup:
                    common.SetActionFlags(cvd, ActionFlags.MCleanup);
                    break;
            }
            if (assigned.Domain != null)
            {
                management.ResetCvdsDomainInfoForMultiCvdAction(s, new List<KeyValuePair<Pvd, DomainInfo>> { new KeyValuePair<Pvd, DomainInfo>(cvd, assigned.Domain) }, Flags);
            }
        }
    }
}
