using System;
using System.Collections.Generic;
using System.ServiceModel;
using Ralsalia.Common.Filter;
using Ralsalia.Management.Common;

namespace Web.Common.Tests
{
    /// <summary>
    /// The part of the admin contract that the tests call, under the name and namespace the real
    /// contract has, so WebProxy's loader talks to it unchanged.
    /// </summary>
    [ServiceContract(Namespace = "http://Ralsalia.Config", Name = "IAdminApi")]
    public interface IAdminApiPart
    {
        [OperationContract]
        QueryPage<ManagementCvdInfo> NextPvds(PageProperties pageProperties);
    }

    /// <summary>
    /// Listens where the test configuration points AdminClientEndpoint and records each query.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public sealed class AdminService : IAdminApiPart, IDisposable
    {
        public readonly List<PageProperties> Queries = new List<PageProperties>();
        private readonly ServiceHost host;

        public AdminService()
        {
            host = new ServiceHost(this);
            host.AddServiceEndpoint(typeof(IAdminApiPart), new BasicHttpBinding(), "http://localhost:18041/admin");
            host.Open();
        }

        public QueryPage<ManagementCvdInfo> NextPvds(PageProperties pageProperties)
        {
            Queries.Add(pageProperties);
            return new QueryPage<ManagementCvdInfo>(new List<ManagementCvdInfo>(), 3, pageProperties.PageIndex, 7, true);
        }

        public void Dispose()
        {
            host.Close();
        }
    }
}
