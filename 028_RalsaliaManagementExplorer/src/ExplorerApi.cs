/*
 * Hosts the explorer's WCF service and forwards each call to a shared IExplorerApiLogic, passing a
 * User built from the caller's Windows identity. PublishServer and UnpublishServer manage a single
 * static ServiceHost under a lock. Publishing closes the current publisher's host, opens a new
 * one, and then creates the logic object that every service instance uses. Most operations come in
 * a plain form and an Admin form; the Admin form demands the WebAccessForCvds role and passes a
 * User with AdminMode set. User gives identities value equality over name, SID and admin flag.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Policy;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Security.Permissions;
using System.Security.Principal;

using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Management.Explorer.CvdExplorer;

namespace Ralsalia.Management.Explorer
{
    public class ExplorerApi : IExplorerApi
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ExplorerApi));
        /// <summary>
        /// Guards the static host, publisher and logic fields across PublishServer and
        /// UnpublishServer.
        /// </summary>
        private static readonly object padlock = new object();

        private static ServiceHost wcfHost;

        private static object currentPublisher;
        /// <summary>
        /// Static, so every service instance shares the logic object created by the latest
        /// PublishServer; it is null until then.
        /// </summary>
        private static IExplorerApiLogic PublishedExplorerApi { get; set; }

        /// <summary>
        /// WCF calls this for a service instance. It reads OperationContext.Current, so
        /// constructing it outside an operation throws NullReferenceException. The handlers only
        /// trace lifecycle events of the current channel and instance context.
        /// </summary>
        public ExplorerApi()
        {
            OperationContext.Current.Channel.Closing += (sender, e) => {
                logger.TraceFormat("closing channel: {0} {1}", sender, e);
            };
            OperationContext.Current.Channel.Opening += (sender, e) => {
                logger.TraceFormat("opening channel: {0} {1}", sender, e);
            };
            OperationContext.Current.Channel.Faulted += (sender, e) => {
                logger.TraceFormat("faulted channel: {0} {1}", sender, e);
            };

            OperationContext.Current.InstanceContext.Closing += (sender, e) => {
                logger.TraceFormat("closing context: {0} {1}", sender, e);
            };
            OperationContext.Current.InstanceContext.Opening += (sender, e) => {
                logger.TraceFormat("opening context: {0} {1}", sender, e);
            };
        }

        public static void PublishServer(object publisher)
        {
            lock (padlock)
            {
                // The lock is re-entered here, which Monitor allows on the same thread, so the
                // previous publisher's host is closed before OpenHost replaces wcfHost.
                UnpublishServer(currentPublisher);
                OpenHost();

                currentPublisher = publisher;
                PublishedExplorerApi = new ExplorerApiLogic();
            }
        }

        public static void UnpublishServer(object publisher)
        {
            lock (padlock)
            {
                // Only the object that last published can close the host; any other object, or
                // null, leaves it running. The close waits at most a tenth of a second.
                if (publisher != null && publisher == currentPublisher)
                {
                    wcfHost.Close(TimeSpan.FromSeconds(0.1));
                    wcfHost = null;
                }
            }
        }

        private static void OpenHost()
        {
            logger.Debug("Loading ExplorerApi...");
            wcfHost = new ServiceHost(typeof(ExplorerApi));
            var authorizationPolicies = new List<IAuthorizationPolicy> { ExplorerEnvironment.CreateAuthorizationPolicy() };
            // With PrincipalPermissionMode.Custom, the principal that the PrincipalPermission role
            // demands below check against is supplied through these authorization policies rather
            // than taken from the Windows identity directly.
            wcfHost.Authorization.ExternalAuthorizationPolicies = authorizationPolicies.AsReadOnly();
            wcfHost.Authorization.PrincipalPermissionMode = PrincipalPermissionMode.Custom;

            try
            {
                // Endpoints, bindings and contracts come from configuration and are logged once
                // the host opens. An open failure is logged as fatal and rethrown, leaving wcfHost
                // holding the unopened host.
                wcfHost.Open();
                ServiceDescription sd = wcfHost.Description;
                foreach (ServiceEndpoint se in sd.Endpoints)
                {
                    logger.InfoFormat("Endpoint - address:  {0}", se.Address);
                    logger.InfoFormat("           binding:  {0}", se.Binding.Name);
                    logger.InfoFormat("           contract: {0}", se.Contract.Name);
                }
            }
            catch (Exception ex)
            {
                logger.Fatal("Error loading Server Config", ex);
                throw;
            }
        }

        #region IExplorerApi Members

        public void Login()
        {
            PublishedExplorerApi.Login(GetContextUser(false));
        }

        /// <summary>
        /// The role demand is checked before the body runs, so a caller without WebAccessForCvds
        /// gets a security exception and no admin User is built.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "WebAccessForCvds")]
        public void AdminLogin()
        {
            PublishedExplorerApi.Login(GetContextUser(true));
        }

        public void Logout()
        {
            PublishedExplorerApi.Logout(GetContextUser(false));
        }

        public IList<ExplorerCvdInfo> GetUserCvds()
        {
            return PublishedExplorerApi.GetUserCvds(GetContextUser(false));
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "WebAccessForCvds")]
        public IList<ExplorerCvdInfo> GetAllCvds(string searchString)
        {
            return PublishedExplorerApi.GetAllCvds(GetContextUser(true), searchString);
        }

        public FullCvdInfo GetCvdArchives(PvdId pvdId)
        {
            return PublishedExplorerApi.GetCvdArchives(GetContextUser(false), pvdId);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "WebAccessForCvds")]
        public FullCvdInfo AdminGetCvdArchives(PvdId pvdId)
        {
            return PublishedExplorerApi.GetCvdArchives(GetContextUser(true), pvdId);
        }

        public DirectoryContents ListDirectoryContents(PvdId pvdId, ImageVersion version, string path)
        {
            return PublishedExplorerApi.ListDirectoryContents(GetContextUser(false), pvdId, version, path);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "WebAccessForCvds")]
        public DirectoryContents AdminListDirectoryContents(PvdId pvdId, ImageVersion version, string path)
        {
            return PublishedExplorerApi.ListDirectoryContents(GetContextUser(true), pvdId, version, path);
        }

        public ManagementFileInfo GetFileInfo(PvdId pvdId, ImageVersion version, string path)
        {
            return PublishedExplorerApi.GetFileInfo(GetContextUser(false), pvdId, version, path);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "WebAccessForCvds")]
        public ManagementFileInfo AdminGetFileInfo(PvdId pvdId, ImageVersion version, string path)
        {
            return PublishedExplorerApi.GetFileInfo(GetContextUser(true), pvdId, version, path);
        }

        public Stream DownloadFile(PvdId pvdId, ImageVersion version, string path)
        {
            return PublishedExplorerApi.DownloadFile(GetContextUser(false), pvdId, version, path);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "WebAccessForCvds")]
        public Stream AdminDownloadFile(PvdId pvdId, ImageVersion version, string path)
        {
            return PublishedExplorerApi.DownloadFile(GetContextUser(true), pvdId, version, path);
        }

        public Stream DownloadFiles(PvdId pvdId, ImageVersion version, string[] path)
        {
            return PublishedExplorerApi.DownloadFiles(GetContextUser(false), pvdId, version, path);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "WebAccessForCvds")]
        public Stream AdminDownloadFiles(PvdId pvdId, ImageVersion version, string[] path)
        {
            return PublishedExplorerApi.DownloadFiles(GetContextUser(true), pvdId, version, path);
        }

        public bool CheckEFS(PvdId pvdId, ImageVersion version, string[] path)
        {
            return PublishedExplorerApi.CheckEFS(GetContextUser(false), pvdId, version, path);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "WebAccessForCvds")]
        public bool AdminCheckEFS(PvdId pvdId, ImageVersion version, string[] path)
        {
            return PublishedExplorerApi.CheckEFS(GetContextUser(true), pvdId, version, path);
        }

        /// <summary>
        /// Takes no user, so any caller the host admits can compare versions.
        /// </summary>
        public bool CheckIfSameVersion(string clientVersion)
        {
            return PublishedExplorerApi.EnsureSameVersion(clientVersion);
        }

        [PrincipalPermission(SecurityAction.Demand, Role = "WebAccessForCvds")]
        public bool EnableWebAccess()
        {
            // Role-checked, but passes no User to the logic.
            return PublishedExplorerApi.EnableWebAccess();
        }        

        #endregion

        /// <summary>
        /// Reads the caller's Windows identity from the security context. The adminMode flag is all
        /// that separates the admin calls from the plain ones.
        /// </summary>
        private static User GetContextUser(bool adminMode)
        {
            return new User(ServiceSecurityContext.Current.WindowsIdentity, adminMode);
        }
    }

    public class User
    {
        public string Name { get; private set; }

        public string Sid { get; private set; }

        public bool AdminMode { get; private set; }

        public User(string name, string sid, bool isAdmin)
        {
            this.Name = name;
            this.Sid = sid;
            this.AdminMode = isAdmin;
        }

        public User(WindowsIdentity windowsIdentity, bool admin)
        {
            this.Name = windowsIdentity.Name;
            // Sid holds the string form of the identity's user SID.
            this.Sid = windowsIdentity.User.Value;
            this.AdminMode = admin;
        }

        #region Equality members

        public bool Equals(User other)
        {
            if (ReferenceEquals(null, other))
                return false;
            if (ReferenceEquals(this, other))
                return true;
            return Equals(other.Name, this.Name) && Equals(other.Sid, this.Sid) && other.AdminMode.Equals(this.AdminMode);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            // Requires an exact type match, so an instance of a derived type never equals a User.
            if (obj.GetType() != typeof(User))
                return false;
            return Equals((User)obj);
        }

        /// <summary>
        /// Combines the same three fields that Equals compares, so equal users hash alike; a null
        /// Name or Sid contributes 0.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var result = (this.Name != null ? this.Name.GetHashCode() : 0);
                result = (result * 397) ^ (this.Sid != null ? this.Sid.GetHashCode() : 0);
                result = (result * 397) ^ this.AdminMode.GetHashCode();
                return result;
            }
        }

        public override string ToString()
        {
            // Produces "Name [ADMIN, Sid]" for an admin user and "Name [Sid]" otherwise.
            return string.Format("{0} [{1}{2}]", Name, (AdminMode ? "ADMIN, " : ""), Sid);
        }

        #endregion
    }
}
