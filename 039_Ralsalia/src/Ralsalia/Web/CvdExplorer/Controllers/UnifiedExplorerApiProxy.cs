using System;
using System.Collections.Generic;
using System.IO;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Web.CvdExplorer.Controllers
{
    /// <summary>
    /// A wrapper for the Management Server explorer API proxy that allows unified access to admin and regular user API functions.
    /// </summary>
    public class UnifiedExplorerApiProxy : IUnifiedExplorerApiProxy, IDisposable
    {
        /// <summary>
        /// Owned by this wrapper and released in Dispose.
        /// </summary>
        private readonly IExplorerApiProxy proxy;
        /// <summary>
        /// Fixed at construction; every call below routes to either the Admin-prefixed or the
        /// user-scoped method of the proxy according to this flag.
        /// </summary>
        private readonly bool isAdmin;
        /// <summary>
        /// Stored but never read by any member shown.
        /// </summary>
        private readonly string username;

        /// <summary>
        /// Initializes a new instance of the <see cref="UnifiedExplorerApiProxy"/> type.
        /// </summary>
        /// <param name="proxy">The Management Server proxy object.</param>
        /// <param name="isAdmin">Indicate whether the proxy should be used for admin mode or not.</param>
        /// <param name="username">The currently logged in user.</param>
        public UnifiedExplorerApiProxy(IExplorerApiProxy proxy, bool isAdmin, string username)
        {
            this.proxy = proxy;
            this.isAdmin = isAdmin;
            this.username = username;
        }

        /// <summary>
        /// Logs the user with the appropriate credentials into the explorer API
        /// </summary>
        public void Login()
        {
            if (isAdmin)
            {
                // The admin session must be opened with AdminLogin, because the later Admin* calls
                // depend on it.
                proxy.AdminLogin();
            }
            else
            {
                proxy.Login();
            }            
        }

        /// <summary>
        /// Logs the user out of the explorer API
        /// </summary>
        public void Logout()
        {
            proxy.Logout();
        }

        /// <summary>
        /// Gets a list of all server CVDs. The returned CVD list contains only CVDs to which the currently authenticated account has access.
        /// </summary>
        /// <param name="searchString">An optional search string used to filter the resulting set of CVDs by username or computer name.</param>
        /// <returns>A list of all the server-available CVDs</returns>
        public IList<ExplorerCvdInfo> GetCvds(string searchString)
        {
            // The search string only applies in admin mode; user mode returns the caller's own
            // CVDs and ignores it.
            return isAdmin ? proxy.GetAllCvds(searchString) : proxy.GetUserCvds();
        }

        /// <summary>
        /// Retrieves verbose information of a single CVD.
        /// </summary>
        /// <param name="pvdId">The CVD ID to list.</param>
        /// <returns>Verbose information of a single CVD.</returns>
        public FullCvdInfo GetCvdArchives(PvdId pvdId)
        {
            return isAdmin ? proxy.AdminGetCvdArchives(pvdId) : proxy.GetCvdArchives(pvdId);
        }

        /// <summary>
        /// Lists the files and directories of the requested CVD archive path.
        /// </summary>
        /// <param name="pvdId">The CVD from which to retrieve the requested path.</param>
        /// <param name="version">The archive version, containing the requested path.</param>
        /// <param name="path">The path retrieve from the CVD archive.</param>
        /// <returns>A list of the files and directories contained in the requested path.</returns>
        public DirectoryContents ListDirectoryContents(PvdId pvdId, ImageVersion version, string path)
        {
            return isAdmin ? proxy.AdminListDirectoryContents(pvdId, version, path) : proxy.ListDirectoryContents(pvdId, version, path);
        }

        /// <summary>
        /// Gets file information for the requested path.
        /// </summary>
        /// <param name="pvdId">The CVD from which to retrieve the requested to file information.</param>
        /// <param name="version">The archive version, containing the requested path.</param>
        /// <param name="path">The path to the file.</param>
        /// <returns>The file information.</returns>
        public ManagementFileInfo GetFileInfo(PvdId pvdId, ImageVersion version, string path)
        {
            return isAdmin ? proxy.AdminGetFileInfo(pvdId, version, path) : proxy.GetFileInfo(pvdId, version, path);
        }

        /// <summary>
        /// Provides access to a single file of the CVD file system.
        /// </summary>
        /// <param name="pvdId">The CVD from which to retrieve the requested file.</param>
        /// <param name="version">The archive version containing the file.</param>
        /// <param name="path">The path to the file.</param>
        /// <returns>A stream of the requested file.</returns>
        public Stream DownloadFile(PvdId pvdId, ImageVersion version, string path)
        {
            return isAdmin ? proxy.AdminDownloadFile(pvdId, version, path) : proxy.DownloadFile(pvdId, version, path);
        }

        /// <summary>
        /// Provides access to a single file or a directory of the CVD file system.
        /// </summary>
        /// <param name="pvdId">The CVD from which to retrieve the requested file.</param>
        /// <param name="version">The archive version containing the file.</param>
        /// <param name="path">The paths to the files or directories.</param>
        /// <returns>A stream of the requested file.</returns>
        public Stream DownloadFiles(PvdId pvdId, ImageVersion version, string[] path)
        {
            return isAdmin ? proxy.AdminDownloadFiles(pvdId, version, path) : proxy.DownloadFiles(pvdId, version, path);
        }

        /// <summary>
        /// Checks the EFS encryption status of the requested path.
        /// </summary>
        /// <param name="pvdId">The CVD from which to retrieve the requested path.</param>
        /// <param name="version">The archive version, containing the requested path.</param>
        /// <param name="path">The path to validate for EFS encryption</param>
        /// <returns>Returns {@code true} if the file or files passed in are EFS encrypted, {@code false} otherwise.</returns>
        public bool CheckEFS(PvdId pvdId, ImageVersion version, string[] path)
        {
            return isAdmin ? proxy.AdminCheckEFS(pvdId, version, path) : proxy.CheckEFS(pvdId, version, path);
        }

        #region IDisposable

        /// <summary>
        /// Disposes the underlying Management Server proxy.
        /// </summary>
        public void Dispose()
        {
            // Disposing the wrapper also disposes the proxy passed in, so callers must not keep
            // using that proxy afterwards.
            proxy.Dispose();
        }

        #endregion
    }
}
