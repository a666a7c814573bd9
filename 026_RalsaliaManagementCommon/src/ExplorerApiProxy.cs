using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Common
{
    /// <summary>
    /// WCF client for the explorer service, configured from the endpoint named by CONF_NAME in the
    /// application config.
    /// </summary>
    public class ExplorerApiProxy : ClientBase<IExplorerApi>, IExplorerApiProxy
    {
        private const string CONF_NAME = "ExplorerClientEndpoint";

        private readonly static ILogger logger = LogFactory.GetLogger(typeof(ExplorerApiProxy));

        public ExplorerApiProxy() : base(CONF_NAME)
        { }

        /// <summary>
        /// Keeps the binding from configuration and replaces only the endpoint address.
        /// </summary>
        public ExplorerApiProxy(string address)
            : base(CONF_NAME, new EndpointAddress(address))
        { }

        /// <summary>
        /// Close can throw on a faulted channel; the error is only traced, so Dispose never throws.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Close();
            }
            catch (Exception e)
            {
                logger.TraceFormat("Error closing remote channel: {0}", e.Message);
                Abort();
            }
        }

        public void Login() { Channel.Login(); }
        public void AdminLogin() { Channel.AdminLogin(); }
        public void Logout() { Channel.Logout(); }
        public IList<ExplorerCvdInfo> GetUserCvds() { return Channel.GetUserCvds(); }
        public IList<ExplorerCvdInfo> GetAllCvds(string searchString) { return Channel.GetAllCvds(searchString); }
        public FullCvdInfo GetCvdArchives(PvdId pvdId) { return Channel.GetCvdArchives(pvdId); }
        public FullCvdInfo AdminGetCvdArchives(PvdId pvdId) { return Channel.AdminGetCvdArchives(pvdId); }
        public DirectoryContents ListDirectoryContents(PvdId pvdId, ImageVersion version, string path) { return Channel.ListDirectoryContents(pvdId, version, path); }
        public DirectoryContents AdminListDirectoryContents(PvdId pvdId, ImageVersion version, string path) { return Channel.AdminListDirectoryContents(pvdId, version, path); }
        public ManagementFileInfo GetFileInfo(PvdId pvdId, ImageVersion version, string path) { return Channel.GetFileInfo(pvdId, version, path); }
        public ManagementFileInfo AdminGetFileInfo(PvdId pvdId, ImageVersion version, string path) { return Channel.AdminGetFileInfo(pvdId, version, path); }
        public Stream DownloadFile(PvdId pvdId, ImageVersion version, string path) { return Channel.DownloadFile(pvdId, version, path); }
        public Stream AdminDownloadFile(PvdId pvdId, ImageVersion version, string path) { return Channel.AdminDownloadFile(pvdId, version, path); }
        public Stream DownloadFiles(PvdId pvdId, ImageVersion version, string[] path) { return Channel.DownloadFiles(pvdId, version, path); }
        public Stream AdminDownloadFiles(PvdId pvdId, ImageVersion version, string[] path) { return Channel.AdminDownloadFiles(pvdId, version, path); }
        public bool CheckEFS(PvdId pvdId, ImageVersion version, string[] path) { return Channel.CheckEFS(pvdId, version, path); }
        public bool AdminCheckEFS(PvdId pvdId, ImageVersion version, string[] path) { return Channel.AdminCheckEFS(pvdId, version, path); }
        public bool CheckIfSameVersion(string clientVersion) { return Channel.CheckIfSameVersion(clientVersion); }
        public bool EnableWebAccess() { return Channel.EnableWebAccess(); }
    }
}
