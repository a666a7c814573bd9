using System;
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common;

namespace Ralsalia.Server.Server
{
    /// <summary>
    /// What the work queue keeps for a CVD that a device asked to have created on activation: the
    /// device, the local user and the domain user that activated it, when, and the device's RVM
    /// instance.
    /// </summary>
    public class AutoCreateCvdTaskSerializableState
    {
        private readonly ContainerId containerId;
        private readonly string localUserSid;
        private readonly string activationSid;
        private readonly string activationUser;
        private readonly DateTime requestTime;
        private readonly string rvmInstanceId;

        public AutoCreateCvdTaskSerializableState(ContainerId containerId, string localUserSid, string activationSid,
            string activationUser, DateTime requestTime, string rvmInstanceId)
        {
            this.containerId = containerId;
            this.localUserSid = localUserSid;
            this.activationSid = activationSid;
            this.activationUser = activationUser;
            this.requestTime = requestTime;
            this.rvmInstanceId = rvmInstanceId;
        }

        public string Serialize()
        {
            return SimpleSerializer.EncodeParameters(new Dictionary<string, object>
            {
                { "ContainerId", containerId.Id },
                { "LocalUserSid", localUserSid },
                { "ActivationSid", activationSid },
                { "ActivationUser", activationUser },
                { "RequestTime", requestTime.Ticks },
                { "RvmInstanceId", rvmInstanceId }
            });
        }
    }
}
