using System;
using System.Collections.Generic;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments.AutoCreateCvd;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3.AutoCreateCvd
{
    /// <summary>
    /// Creates a CVD for a device that connected without one, with the policy set for automatic
    /// creation, on the active volume with the most free space, and binds it to the user who
    /// activated the device. A request older than the task's expiry is given up.
    /// </summary>
    public class AutoCreateCvdStep : EnvironmentTaskStepBase<IAutoCreateCvdStepEnvironment>
    {
        public AutoCreateCvdStep(IAutoCreateCvdStepEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            var env = Environment;
            if (env.TimeService.UtcNow - env.StartTime > TimeSpan.FromSeconds(env.TaskExpirationTimeSec))
            {
                env.SetPendingState(env.ContainerId, PendingState.NotPending);
                throw new TaskStepHandleableError(string.Format("Creating a CVD for device {0} expired", env.ContainerId));
            }

            Container container = env.GetContainer(env.ContainerId);
            if (container == null)
            {
                throw new TaskStepHandleableError(string.Format("Device {0} does not exist anymore.", env.ContainerId));
            }

            string policyId = ConfigEnvironment.GetConfigString(ConfigParameter.CvdAutoCreationPolicyId, null);
            Policy policy = string.IsNullOrEmpty(policyId) ? null : env.GetPolicyByIdentifier(PolicyIdentifier.Parse(policyId), false);
            if (policy == null)
            {
                ServerCommonEnvironment.EventLogger.ReportAndLogEvent(env.ContainerId.Id, null, null, null, EventSeverity.Warning,
                    ServerEventMajorCode.AUTO_CREATE_CVD_FAILED, ServerEventMinorCode.NO_POLICY_DEFINED_FOR_AUTO_CREATION);
                throw new TaskStepHandleableError("No policy is set for creating CVDs automatically");
            }

            Volume volume = ServerCommonEnvironment.VolumeStore.GetAnotherActiveVolumeWithMaxFreeSpace(-1);
            if (volume == null)
            {
                throw new TaskStepHandleableError("No active volume to create the CVD on");
            }

            PolicyIdentifier policyIdentifier = policy.GetPolicyIdentifier();
            PvdId cvdId = env.AutoCreateCvd(env.ContainerId, policyIdentifier, volume.Id, null, new List<ImageIdentifier>());
            env.UpdateCvdUserBinding(cvdId, new CvdUserBinding { LocalUserSid = env.LocalUserSid, WebAccessUser = env.ActivationUser }, env.ActivationSid);
            env.AuditAssignContainer(env.ContainerId, cvdId, policyIdentifier, env.ActivationUser);
            env.SetPendingState(env.ContainerId, PendingState.NotPending);
            return Success();
        }
    }
}
