using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Security;
using Ralsalia.Common.Events;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Win32Interop;

namespace Ralsalia.Management.Common
{
    /// <summary>
    /// Wraps ExplorerApiProxy: every call runs impersonating the user the impersonator stands for,
    /// so the service sees that user's Windows identity, and a call that fails on the connection
    /// reconnects and runs again, up to MaxRetries times in a row. Server faults and access denial
    /// are the service's answer and are never retried. Owns the impersonator.
    /// </summary>
    public class ExplorerApiRetryProxy : IExplorerApiProxy
    {
        private const int MaxRetries = 3;

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ExplorerApiRetryProxy));

        private readonly IUserImpersonator impersonator;
        private readonly string address;
        private int countRetry;
        private ExplorerApiProxy decoratedApi;

        public ExplorerApiRetryProxy(IUserImpersonator impersonator) : this(impersonator, null)
        {
        }

        /// <summary>
        /// A null address takes the address configured for the endpoint.
        /// </summary>
        public ExplorerApiRetryProxy(IUserImpersonator impersonator, string address)
        {
            this.impersonator = impersonator;
            this.address = address;
            Reconnect();
        }

        public void Dispose()
        {
            CloseChannel();
            impersonator.Dispose();
        }

        private T RunRetries<T>(Func<IExplorerApi, T> func)
        {
            while (true)
            {
                impersonator.Impersonate();
                try
                {
                    T returnValue = func(decoratedApi);
                    countRetry = 0;
                    return returnValue;
                }
                catch (FaultException<ManagementServerFaultCode> fe)
                {
                    logger.DebugFormat("FaultException ({0}) - passing thru", fe.Message);
                    throw;
                }
                catch (SecurityAccessDeniedException sade)
                {
                    logger.DebugFormat("SecurityAccessDeniedException ({0}) - rethrowing with relevant error code", sade.Message);
                    throw new FaultException<ManagementServerFaultCode>(new ManagementServerFaultCode(ServerEventMajorCode.AUTHENTICATION_FAILED, ServerEventMinorCode.NONE));
                }
                catch (Exception e)
                {
                    logger.DebugFormat("General exception ({0}), retrying...", e.Message);
                    CloseChannel();
                    Reconnect();
                    if (++countRetry > MaxRetries)
                    {
                        countRetry = 0;
                        throw;
                    }
                }
                finally
                {
                    impersonator.Undo();
                }
            }
        }

        private void RunRetries(Action<IExplorerApi> action)
        {
            RunRetries(api => { action(api); return true; });
        }

        private void Reconnect()
        {
            decoratedApi = address != null ? new ExplorerApiProxy(address) : new ExplorerApiProxy();
        }

        private void CloseChannel()
        {
            decoratedApi.Dispose();
        }

        public void Login() { RunRetries(api => api.Login()); }
        public void AdminLogin() { RunRetries(api => api.AdminLogin()); }
        public void Logout() { RunRetries(api => api.Logout()); }
        public IList<ExplorerCvdInfo> GetUserCvds() { return RunRetries(api => api.GetUserCvds()); }
        public IList<ExplorerCvdInfo> GetAllCvds(string searchString) { return RunRetries(api => api.GetAllCvds(searchString)); }
        public FullCvdInfo GetCvdArchives(PvdId pvdId) { return RunRetries(api => api.GetCvdArchives(pvdId)); }
        public FullCvdInfo AdminGetCvdArchives(PvdId pvdId) { return RunRetries(api => api.AdminGetCvdArchives(pvdId)); }
        public DirectoryContents ListDirectoryContents(PvdId pvdId, ImageVersion version, string path) { return RunRetries(api => api.ListDirectoryContents(pvdId, version, path)); }
        public DirectoryContents AdminListDirectoryContents(PvdId pvdId, ImageVersion version, string path) { return RunRetries(api => api.AdminListDirectoryContents(pvdId, version, path)); }
        public ManagementFileInfo GetFileInfo(PvdId pvdId, ImageVersion version, string path) { return RunRetries(api => api.GetFileInfo(pvdId, version, path)); }
        public ManagementFileInfo AdminGetFileInfo(PvdId pvdId, ImageVersion version, string path) { return RunRetries(api => api.AdminGetFileInfo(pvdId, version, path)); }
        public Stream DownloadFile(PvdId pvdId, ImageVersion version, string path) { return RunRetries(api => api.DownloadFile(pvdId, version, path)); }
        public Stream AdminDownloadFile(PvdId pvdId, ImageVersion version, string path) { return RunRetries(api => api.AdminDownloadFile(pvdId, version, path)); }
        public Stream DownloadFiles(PvdId pvdId, ImageVersion version, string[] path) { return RunRetries(api => api.DownloadFiles(pvdId, version, path)); }
        public Stream AdminDownloadFiles(PvdId pvdId, ImageVersion version, string[] path) { return RunRetries(api => api.AdminDownloadFiles(pvdId, version, path)); }
        public bool CheckEFS(PvdId pvdId, ImageVersion version, string[] path) { return RunRetries(api => api.CheckEFS(pvdId, version, path)); }
        public bool AdminCheckEFS(PvdId pvdId, ImageVersion version, string[] path) { return RunRetries(api => api.AdminCheckEFS(pvdId, version, path)); }
        public bool CheckIfSameVersion(string clientVersion) { return RunRetries(api => api.CheckIfSameVersion(clientVersion)); }
        public bool EnableWebAccess() { return RunRetries(api => api.EnableWebAccess()); }
    }
}
