using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Xunit;

namespace Ralsalia.Agent.Tests
{
    /// <summary>
    /// The agent's states, driven as the agent drives them: each state asks its target to change
    /// state and to run the request; the target here keeps the current state.
    /// </summary>
    public class AgentStateTests
    {
        private readonly Stub<IAgentStateTarget> target = new Stub<IAgentStateTarget>();
        private readonly Dictionary<StateType, AgentState> states = new Dictionary<StateType, AgentState>();
        private AgentState current;

        public AgentStateTests()
        {
            IAgentStateTarget agent = target.Object;
            states[StateType.Disconnected] = new DisconnectedAgentState(agent);
            states[StateType.Authenticating] = new AuthenticatingAgentState(agent);
            states[StateType.Connected] = new ConnectedAgentState(agent);
            states[StateType.Downloading] = new DownloadingAgentState(agent);
            states[StateType.Uploading] = new UploadingAgentState(agent);
            states[StateType.Restoring] = new RestoringAgentState(agent);
            states[StateType.RestoringDownload] = new RestoringDownloadAgentState(agent);
            states[StateType.RestoringUpload] = new RestoringUploadAgentState(agent);
            target.Answer("GetAgentState", args => states[(StateType)args[0]]);
            target.Answer("ChangeState", args => current = (AgentState)args[0]);
        }

        [Fact]
        public void ADownloadRunsInTheDownloadingStateAndItsEndReturnsToConnected()
        {
            current = states[StateType.Connected];
            current.Download(new List<DownloadParametersPackage>(), null, status => { });
            Assert.Same(states[StateType.Downloading], current);
            Assert.Single(target.CallsTo("StateDownload"));

            current.DownloadComplete();
            Assert.Same(states[StateType.Connected], current);
        }

        [Fact]
        public void ARestoreJoiningADownloadLeavesTheStateOfWhicheverIsStillRunning()
        {
            current = states[StateType.Downloading];
            current.FileLevelRestore(null, null, null, null, status => { }, path => { });
            Assert.Same(states[StateType.RestoringDownload], current);

            current.DownloadComplete();
            Assert.Same(states[StateType.Restoring], current);
            current.RestoreComplete();
            Assert.Same(states[StateType.Connected], current);

            current = states[StateType.Uploading];
            current.FileLevelRestore(null, null, null, null, status => { }, path => { });
            current.RestoreComplete();
            Assert.Same(states[StateType.Uploading], current);
        }

        [Fact]
        public void WhileATransferRunsASecondOneIsRefusedWithoutReachingTheServer()
        {
            var refused = new List<ServerError>();
            states[StateType.Downloading].Upload(null, null, null, (status, version) => refused.Add(status), false);
            states[StateType.Uploading].Download(null, null, refused.Add);
            states[StateType.Restoring].FileLevelRestore(null, null, null, null, refused.Add, path => { });

            Assert.Equal(new[] { ServerError.InvalidAgentState, ServerError.InvalidAgentState, ServerError.InvalidAgentState }, refused);
            Assert.Empty(target.CallsTo("StateUpload"));
            Assert.Empty(target.CallsTo("StateDownload"));
            Assert.Empty(target.CallsTo("ChangeState"));
        }

        [Fact]
        public void WithoutAServerRequestsFailAtOnceAndOnlyEventsAndInstallersGoThrough()
        {
            var refused = new List<ServerError>();
            AgentState disconnected = states[StateType.Disconnected];
            AgentState authenticating = states[StateType.Authenticating];
            disconnected.GetPolicy(null, (status, policy) => refused.Add(status));
            authenticating.GetPolicy(null, (status, policy) => refused.Add(status));
            authenticating.Authenticate(null, (status, info) => refused.Add(status), "server");
            authenticating.Activate("sid", "user", "password", false, refused.Add);

            Assert.Equal(new[] { ServerError.NetworkError, ServerError.InvalidAgentState, ServerError.InvalidAgentState, ServerError.NetworkError }, refused);
            Assert.False(disconnected.Connected);
            Assert.False(authenticating.Connected);
            Assert.Empty(target.CallsTo("StateGetPolicy"));

            disconnected.ReportEvent(default(Common.Events.EventType), default(Common.Events.EventSeverity), 1, 2, "", TimeSpan.Zero, status => { });
            disconnected.DownloadInstaller(null, status => { });
            Assert.Single(target.CallsTo("StateReportEvent"));
            Assert.Single(target.CallsTo("StateDownloadInstaller"));
        }
    }
}
