/*
 * Describes what a step that auto-creates a CVD can reach: identity values for the container and
 * the activating user, a start time, a time service and an expiry value. It also declares database
 * calls to read a container and a policy, set pending state, update a user binding and audit an
 * assignment. AutoCreateCvd creates the CVD and returns its id.
 */
using System;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Time;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments.AutoCreateCvd
{
    public interface IAutoCreateCvdStepEnvironment : IStepServerCommonEnvironment
    {
        ContainerId ContainerId { get; }
        string LocalUserSid { get; }
        string ActivationSid { get; }
        string ActivationUser { get; }        
                
        DateTime StartTime { get; }

        RvmInstance RvmInstance { get; }

        ITimeService TimeService { get; }

        /// <summary>
        /// The expiry is a long measured in seconds, going by its name.
        /// </summary>
        long TaskExpirationTimeSec { get; }
        
        #region Database operations

        Container GetContainer(ContainerId containerId);
        void SetPendingState(ContainerId containerId, PendingState pendingState);
        void UpdateCvdUserBinding(PvdId pvdId, CvdUserBinding binding, string activationSid);
        Policy GetPolicyByIdentifier(PolicyIdentifier policyIdentifier, bool includeObsolete);
        void AuditAssignContainer(ContainerId deviceId, PvdId cvdId, PolicyIdentifier policyId, string activationUser);        

        #endregion

        PvdId AutoCreateCvd(ContainerId containerId, PolicyIdentifier policyIdentifier, int volumeId,
            ImageIdentifier baseImage, System.Collections.Generic.IList<ImageIdentifier> appLayers);
    }
}
