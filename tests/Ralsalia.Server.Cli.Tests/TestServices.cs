using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Serialization;
using System.ServiceModel;
using Ralsalia.Management.Common;
using Ralsalia.Server.Admin;

namespace Ralsalia.Server.Cli.Tests
{
    // The parts of the admin and RVM contracts that the tests call, under the names and
    // namespaces of the real contracts, so the 026 proxies talk to them unchanged.
    [ServiceContract(Namespace = "http://Ralsalia.Config", Name = "IAdminApi")]
    public interface IAdminApiPart
    {
        [OperationContract]
        IList<ValidationProblem> SetConfigParams(Dictionary<string, string> configParams);
    }

    [ServiceContract(Name = "IRvmApi")]
    public interface IRvmApiPart
    {
        [OperationContract]
        RvmRestriction CreateRestriction(RvmRestriction rvmRestriction);
    }

    /// <summary>
    /// The management server's side of the calls: it keeps what it was sent and answers as the
    /// server would.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class ManagementService : IAdminApiPart, IRvmApiPart, IDisposable
    {
        public Dictionary<string, string> ConfigParams;
        public RvmRestriction Restriction;
        private readonly ServiceHost host;

        public ManagementService(string baseAddress)
        {
            host = new ServiceHost(this);
            host.AddServiceEndpoint(typeof(IAdminApiPart), new BasicHttpBinding(), baseAddress + "/RalsaliaAdmin");
            host.AddServiceEndpoint(typeof(IRvmApiPart), new BasicHttpBinding(), baseAddress + "/MirageRvm");
            host.Open();
        }

        public IList<ValidationProblem> SetConfigParams(Dictionary<string, string> configParams)
        {
            ConfigParams = configParams;
            return new List<ValidationProblem> { new ValidationProblem { Title = "range", Error = "too high" } };
        }

        public RvmRestriction CreateRestriction(RvmRestriction rvmRestriction)
        {
            Restriction = rvmRestriction;
            rvmRestriction.ID = 7;
            return rvmRestriction;
        }

        public void Dispose()
        {
            host.Close();
        }
    }

    /// <summary>
    /// IAdminApi for the CLI's jobs that read lists: each call is answered by the function a test
    /// gives for its method name.
    /// </summary>
    internal sealed class AdminApiStub : RealProxy
    {
        private readonly Dictionary<string, Func<object[], object>> answers = new Dictionary<string, Func<object[], object>>();

        public AdminApiStub() : base(typeof(IAdminApi))
        {
        }

        public IAdminApi Api
        {
            get { return (IAdminApi)GetTransparentProxy(); }
        }

        public AdminApiStub Answer(string method, Func<object[], object> answer)
        {
            answers[method] = answer;
            return this;
        }

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            return new ReturnMessage(answers[call.MethodName](call.Args), null, 0, call.LogicalCallContext, call);
        }
    }

    /// <summary>
    /// Under Mono the admin connector's constructor stops at its first line: the IoThreadPool it
    /// creates opens a kernel32 completion port. The tests build the CLI without its constructors
    /// and set the fields they set: the server's name, the admin API and the command table.
    /// </summary>
    internal static class Cli
    {
        public static AdminCli Create(IAdminApi api)
        {
            var cli = (AdminCli)FormatterServices.GetUninitializedObject(typeof(AdminCli));
            Set(cli, typeof(AdminApiConnector), "remoteHost", "localhost");
            Set(cli, typeof(AdminApiConnector), "serverCfg", api);
            Set(cli, typeof(AdminCli), "operationMap", new SortedDictionary<string, OperationInfo>(StringComparer.OrdinalIgnoreCase));
            return cli;
        }

        public static IDictionary<string, OperationInfo> Operations(AdminCli cli)
        {
            return (IDictionary<string, OperationInfo>)Field(typeof(AdminCli), "operationMap").GetValue(cli);
        }

        public static object Api(AdminCli cli)
        {
            return Field(typeof(AdminApiConnector), "serverCfg").GetValue(cli);
        }

        /// <summary>
        /// Runs a private method of the CLI, static or not, and lets its own exception through.
        /// </summary>
        public static object Call(object target, Type type, string method, params object[] args)
        {
            try
            {
                return type.GetMethods(BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance)
                    .Single(m => m.Name == method && m.GetParameters().Length == args.Length).Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        private static void Set(object target, Type type, string field, object value)
        {
            Field(type, field).SetValue(target, value);
        }

        private static FieldInfo Field(Type type, string field)
        {
            return type.GetField(field, BindingFlags.NonPublic | BindingFlags.Instance);
        }
    }
}
