using System;

namespace Ralsalia.Server.Common.Registration
{
    /// <summary>
    /// A server asked to register under a GUID that the database already holds for a server of
    /// the other kind (management or not).
    /// </summary>
    [Serializable]
    public class ServerRegistrationException : Exception
    {
        public ServerRegistrationException(Guid serverGuid, bool management)
            : base(string.Format("Server {0} cannot register as a {1} server: it is registered as the other kind",
                                 serverGuid, management ? "management" : "non-management"))
        {
            ServerGuid = serverGuid;
            Management = management;
        }

        public Guid ServerGuid { get; private set; }

        public bool Management { get; private set; }
    }
}
