using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments;
using Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Gateway;

namespace Ralsalia.Server.Common.BackRunner.Tasks.v3.Environments
{
    /// <summary>
    /// Environment of the tasks that wait, yielding, for something outside the server: the logon
    /// message being set on every gateway (a gateway that did not take it is tried again on the
    /// next run), or the settings export or import tool, reached at its address and port, having
    /// finished (it no longer listens there).
    /// </summary>
    public class WaitingTaskEnvironment : KeyedTaskEnvironment, IWaitForConditionBecomeTrueEnvironment
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(WaitingTaskEnvironment));
        private static readonly TimeSpan GatewayAnswerTimeout = TimeSpan.FromSeconds(30);
        private const string KeyGateways = "Gateways";
        private const string KeyAddress = "Address";
        private const string KeyPort = "Port";

        public WaitingTaskEnvironment(IServerCommonEnvironment serverCommonEnvironment, ExecutionCallback onComplete)
            : base(serverCommonEnvironment, onComplete)
        {
        }

        public static string CreateGatewayTaskString()
        {
            return KeyedSerializableState.Create(null, TaskState.Starting, new Dictionary<string, string>());
        }

        public static string CreateToolTaskString(TaskId taskId, string address, int port)
        {
            return KeyedSerializableState.Create(taskId, TaskState.Starting, new Dictionary<string, string> { { KeyAddress, address }, { KeyPort, port.ToString() } });
        }

        /// <summary>
        /// The gateways to set the message on are those registered when the task starts.
        /// </summary>
        protected override TaskExecutionResult RunCustomAction(TaskState state)
        {
            if (state != TaskState.CheckConditions)
            {
                return base.RunCustomAction(state);
            }
            var gateways = ServerCommonEnvironment.Storage.RunQuery(s => ServerCommonEnvironment.CommonStorageOperations.GetGatewayList(s));
            taskState[KeyGateways] = SimpleSerializer.ToString(gateways.Select(g => g.ID));
            return ServerCommonEnvironment.InProgress;
        }

        public string OnStartingStepMessage
        {
            get { return null; }
        }

        public string OnConditionNotSatisfiedMessage
        {
            get { return "Still waiting; the task runs again later."; }
        }

        public string OnConditionSatisfiedMessage
        {
            get { return null; }
        }

        public Func<bool> Condition
        {
            get
            {
                if (taskState[KeyAddress] != null)
                {
                    return ToolFinished;
                }
                return SetLogonMessageOnGateways;
            }
        }

        private bool ToolFinished()
        {
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(taskState[KeyAddress], int.Parse(taskState[KeyPort]));
                    return false;
                }
            }
            catch (SocketException)
            {
                return true;
            }
        }

        private bool SetLogonMessageOnGateways()
        {
            string message = ServerCommonEnvironment.Storage.RunQuery(s =>
            {
                try
                {
                    return ServerCommonEnvironment.CommonStorageOperations.GetServerConfigParam(s, ConfigParameter.GatewayAuthenticationMessage).Value;
                }
                catch (InvalidKeyException)
                {
                    return string.Empty;
                }
            });
            var pending = new List<int>();
            foreach (int id in SimpleSerializer.FromString(taskState[KeyGateways]).Select(int.Parse))
            {
                GatewayServerNode gateway = ServerCommonEnvironment.Storage.RunQuery(s =>
                    ServerCommonEnvironment.CommonStorageOperations.GetGateways(s, new List<int> { id })).FirstOrDefault();
                if (gateway != null && !SetLogonMessage(gateway, message))
                {
                    pending.Add(id);
                }
            }
            taskState[KeyGateways] = SimpleSerializer.ToString(pending);
            return pending.Count == 0;
        }

        private bool SetLogonMessage(GatewayServerNode gateway, string message)
        {
            var answered = new ManualResetEvent(false);
            GatewayRestErrorCode code = GatewayRestErrorCode.Unknown;
            ServerCommonEnvironment.GetGatewayRestProxy(gateway).SetGatewayLogonMessage(message, result =>
            {
                code = result.Code;
                answered.Set();
            });
            bool set = answered.WaitOne(GatewayAnswerTimeout) && code == GatewayRestErrorCode.Succeed;
            if (!set)
            {
                logger.WarnFormat("Gateway {0} did not take the logon message ({1})", gateway.ID, code);
            }
            return set;
        }
    }
}
