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

        [OperationContract]
        string GetConfigParam(string key);

        [OperationContract]
        string GetUserPreferenceParam(string key);
    }

    /// <summary>The part of the RVM admin contract that the tests call.</summary>
    [ServiceContract(Name = "IRvmApi")]
    public interface IRvmApiPart
    {
        [OperationContract]
        string GetOu();
    }

    /// <summary>
    /// Listens where the test configuration points AdminClientEndpoint and RvmClientEndpoint, and
    /// records each query.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public sealed class AdminService : IAdminApiPart, IRvmApiPart, IDisposable
    {
        public readonly List<PageProperties> Queries = new List<PageProperties>();
        public readonly List<string> Keys = new List<string>();
        public readonly Dictionary<string, string> Values = new Dictionary<string, string>();
        private readonly ServiceHost host;

        public AdminService()
        {
            host = new ServiceHost(this);
            host.AddServiceEndpoint(typeof(IAdminApiPart), new BasicHttpBinding(), "http://localhost:18041/admin");
            host.AddServiceEndpoint(typeof(IRvmApiPart), new BasicHttpBinding(), "http://localhost:18041/rvmapi");
            host.Open();
        }

        public QueryPage<ManagementCvdInfo> NextPvds(PageProperties pageProperties)
        {
            Queries.Add(pageProperties);
            return new QueryPage<ManagementCvdInfo>(new List<ManagementCvdInfo>(), 3, pageProperties.PageIndex, 7, true);
        }

        public string GetConfigParam(string key)
        {
            Keys.Add(key);
            return Values[key];
        }

        public string GetUserPreferenceParam(string key)
        {
            return GetConfigParam(key);
        }

        public string GetOu()
        {
            return GetConfigParam("ou");
        }

        public void Dispose()
        {
            host.Close();
        }
    }
}
