using System;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.Common.Tests
{
    // The parts of the admin and RVM contracts that the tests call, under the names and
    // namespaces the real contracts have, so the 026 proxies talk to them unchanged.
    [ServiceContract(Namespace = "http://Ralsalia.Config", Name = "IAdminApi")]
    public interface IAdminApiPart
    {
        [OperationContract]
        string ManagementHighAvailabilityWarningMessage();
    }

    [ServiceContract(Name = "IRvmApi")]
    public interface IRvmApiPart
    {
        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        string GetOu();
    }

    [ServiceContract(Name = "IRvmPublicApi")]
    public interface IRvmPublicApiPart
    {
        [OperationContract]
        [FaultContract(typeof(ManagementServerFaultCode))]
        RvmRestrictionSettings GetRvmRestrictionForInstanceIfModifiedSince(Guid guidId, DateTime? ifModifiedSince);
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class AnsweringService : IAdminApiPart, IRvmApiPart, IRvmPublicApiPart
    {
        public int Calls;
        public Exception Fault;

        private T Answer<T>(T answer)
        {
            Interlocked.Increment(ref Calls);
            if (Fault != null)
            {
                throw Fault;
            }
            return answer;
        }

        public string ManagementHighAvailabilityWarningMessage()
        {
            return Answer("answered");
        }

        public string GetOu()
        {
            return Answer("OU=answered");
        }

        public RvmRestrictionSettings GetRvmRestrictionForInstanceIfModifiedSince(Guid guidId, DateTime? ifModifiedSince)
        {
            return Answer(new RvmRestrictionSettings { ServerUrl = "answered" });
        }
    }

    /// <summary>
    /// The service behind port 18026 (where the test configuration points the proxies): the first
    /// DropConnections connections are closed as soon as they come in, as by a service that is
    /// failing, and later ones are relayed to the answering service.
    /// </summary>
    public sealed class FlakyService : IDisposable
    {
        public const int Port = 18026;

        public readonly AnsweringService Service = new AnsweringService();
        public int DropConnections;

        private readonly ServiceHost host;
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, Port);
        private readonly int servicePort;

        public FlakyService()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            servicePort = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            host = new ServiceHost(Service);
            Listen(typeof(IAdminApiPart), "admin");
            Listen(typeof(IRvmApiPart), "rvmapi");
            Listen(typeof(IRvmPublicApiPart), "rvmpublic");
            host.Open();
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The endpoint keeps the address the clients call, so their messages are accepted, and
        /// listens on the service's own port behind the relay.
        /// </summary>
        private void Listen(Type contract, string path)
        {
            var binding = new CustomBinding(new TextMessageEncodingBindingElement(), new HttpTransportBindingElement());
            host.AddServiceEndpoint(contract, binding, "http://localhost:" + Port + "/" + path,
                                    new Uri("http://localhost:" + servicePort + "/" + path));
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                if (Interlocked.Decrement(ref DropConnections) >= 0)
                {
                    client.Client.LingerState = new LingerOption(true, 0);
                    client.Close();
                    continue;
                }
                var server = new TcpClient("localhost", servicePort);
                Pump(client, server);
                Pump(server, client);
            }
        }

        private static void Pump(TcpClient from, TcpClient to)
        {
            new Thread(() =>
            {
                var buffer = new byte[8192];
                try
                {
                    int read;
                    while ((read = from.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                    {
                        to.GetStream().Write(buffer, 0, read);
                    }
                }
                catch (Exception)
                {
                }
                from.Close();
                to.Close();
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Stop();
            host.Close();
        }
    }
}
