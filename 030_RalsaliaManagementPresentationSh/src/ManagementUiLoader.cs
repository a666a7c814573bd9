/*
 * Tracks every server the management console is connected to, keyed by server IP, across several
 * dictionaries: admin API loaders, device domains, view requests, permission loaders and per-view
 * user settings. A server enters through InitServer or OnLoadCustomData, then InitServerAccess and
 * LoadComponents, which loads the admin API, wraps it in a ManagementApi and adds a tree node.
 * CreateServerSubtree then checks version compatibility and fetches permissions through the
 * Executer. On success PermissionsLoaded builds the subtree and raises AfterLoad; on failure a
 * PermissionsLoader retries every five seconds. RemoveServer undoes all of this, user settings
 * round-trip through OnSaveCustomData and OnLoadCustomData, and the Executer runs from
 * construction until OnShutdown.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Filter;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic;
using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Management.Common;
using Ralsalia.Management.ManagementAPI;

namespace Ralsalia.Management.PresentationShell
{
    /// <summary>
    /// Loader for the Management UI.
    /// </summary>
    public class ManagementUiLoader : IManagementUiLoader
    {
        #region --Fields (3)--

        /// <summary>
        /// The logger.
        /// </summary>
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ManagementUiLoader));

        /// <summary>
        /// The adminApiLoaders
        /// </summary>
        private readonly Dictionary<string, AdminApiLoader> adminApiLoaders = new Dictionary<string, AdminApiLoader>();

        /// <summary>
        /// The default page size.
        /// </summary>
        private const int DefaultPageSize = 100;

        /// <summary>
        /// The environment
        /// </summary>
        private readonly IManagementSnapin environment;

        /// <summary>
        /// The view requests implementation
        /// </summary>
        private readonly Dictionary<string, IViewRequest> viewRequest = new Dictionary<string, IViewRequest>();

        /// <summary>
        /// The permissions loaders.
        /// </summary>
        private readonly Dictionary<string, PermissionsLoader> permissionsLoaders = new Dictionary<string, PermissionsLoader>();

        /// <summary>
        /// The device domains.
        /// </summary>
        private readonly Dictionary<string, IManagementApi> deviceDomains = new Dictionary<string, IManagementApi>();

        /// <summary>
        /// The user settings view requests.
        /// </summary>
        private readonly Dictionary<string, ListUserSettings> userSettings = new Dictionary<string, ListUserSettings>();

        /// <summary>
        /// The <see cref="Executer"/> member.
        /// </summary>
        private readonly Executer executer;

        #endregion Fields

        #region Events (1)

        /// <inheritdoc/>
        public event Action<IManagementSnapin, string> AfterLoad;

        #endregion

        #region --Properties (2)--

        public int PageSize
        {
            // Read from configuration on every access and falls back to 100 when "consolePageSize"
            // is not set; CreateViewSettings copies the value at creation time, so a later
            // configuration change does not reach existing settings.
            get { return ConfigEnvironment.GetConfigNumericInt("consolePageSize", DefaultPageSize); }
        }

        /// <summary>
        /// Exposes the live dictionary rather than a copy, so callers that add or remove entries
        /// change the loader's own state; InitServerAccess adds one ViewRequest per server and
        /// RemoveServer removes it.
        /// </summary>
        public IDictionary<string, IViewRequest> ViewRequest
        {
            get { return viewRequest; }
        }

        /// <summary>
        /// Stays null until the first server's admin API loads in LoadComponents, which is why
        /// RemoveServer checks it before use.
        /// </summary>
        public IManagementTreePresenter TreePresenter { get; private set; }

        #endregion Properties

        #region --Constructors (1)--
        
        /// <summary>
        /// Initializes a new instance of the <see cref="ManagementUiLoader"/> class.
        /// </summary>
        /// <param name="snapin">The snapin.</param>
        public ManagementUiLoader(IManagementSnapin snapin)
        {
            // The configuration provider is installed before any configuration value is read,
            // including PageSize and the version-check override flag.
            environment = snapin;
            ConfigEnvironment.SetProvider(new ConfigFileEnvironmentProvider());
            // The Executer is started here so ASyncInvoke works as soon as the loader exists;
            // OnShutdown stops it.
            executer = new Executer(environment);
            executer.Start();
        }

        #endregion Constructors

        #region --Methods (22)--
        
        /// <summary>
        /// Removes the specified server from the console
        /// </summary>
        /// <param name="serverIp">The server IP.</param>
        public void RemoveServer(string serverIp)
        {
            // TryGetValue leaves the loader null for an unknown IP, so this method also works for
            // a server whose setup failed part way, as LoadComponents relies on.
            AdminApiLoader adminApiLoader;
            adminApiLoaders.TryGetValue(serverIp, out adminApiLoader);
            if (adminApiLoader != null)
            {
                // Any error while closing the channel is swallowed so the rest of the cleanup
                // still runs.
                try 
                {
                    adminApiLoader.CloseChannel();
                }
                catch
                {
                }
            }
			
            // Remove node from tree - if its related to the remote server.
            PermissionsLoader permissionsLoader;
            // A PermissionsLoader exists only when CreateServerSubtree's error path created one;
            // disposing it disposes its retry timer.
            permissionsLoaders.TryGetValue(serverIp, out permissionsLoader);
            if (permissionsLoader != null)
            {
                permissionsLoader.Dispose();
                permissionsLoaders.Remove(serverIp);
            }
            if (TreePresenter != null)
            {                
                TreePresenter.RemoveServerNode(serverIp);
            }

            // Dictionary.Remove returns false for a missing key instead of throwing, so each
            // removal works however far initialization got.
            ServerFeaturesConfiguration.Instance().RemoveConfiguration(serverIp);
            adminApiLoaders.Remove(serverIp);
            deviceDomains.Remove(serverIp);
            ViewRequest.Remove(serverIp);

            // Also removes the server's root entry "ip;;0" that InitServer added, so the server is
            // not restored on the next load.
            RemoveSettings(serverIp);
            environment.ConfigurationChanged();
        }

        /// <summary>
        /// Removes the settings of all views related to the specified server.
        /// </summary>
        /// <param name="serverIp">Server IP.</param>
        private void RemoveSettings(string serverIp)
        {
            // Keys are collected first and removed afterwards because changing a Dictionary while
            // enumerating it throws InvalidOperationException.
            var keysToRemove = new List<string>();
            foreach (var pair in userSettings)
            {

                if (pair.Key.StartsWith(serverIp + ";")) 
                {
                    keysToRemove.Add(pair.Key);
                }
            }
            
            foreach (var key in keysToRemove) 
            {
                userSettings.Remove(key);
            }
        }

        /// <summary>
        /// Gets the user settings.
        /// </summary>
        /// <param name="serverIp">Server IP.</param>
        /// <param name="type">Type.</param>
        /// <param name="nodeItemId">Node item id.</param>
        /// <returns></returns>
        public ListUserSettings UserSettings(string serverIp, Type type, int nodeItemId)
        {
            // Returns null when no settings were created or restored for this server, view type
            // name and node.
            ListUserSettings userSettingsValue = null;
            userSettings.TryGetValue(UserSettingsKey(serverIp, type, nodeItemId), out userSettingsValue);
            return userSettingsValue;
        }
        
        /// <summary>
        /// Creates the view settings.
        /// </summary>
        /// <param name="serverIp">The server ip.</param>
        /// <param name="viewType">Type of the view.</param>
        /// <param name="nodeItemId">The node item id.</param>
        /// <param name="columns">The columns.</param>
        /// <param name="sortBy">The sort by.</param>
        /// <param name="order">The order.</param>
        /// <param name="applicationFilter">The application filter.</param>
        /// <returns></returns>
        public ListUserSettings CreateViewSettings(string serverIp, Type viewType, int nodeItemId, IList<ColumnInfo> columns, ElementProperties sortBy, 
                                             ElementsOrder order, FilterExpression applicationFilter)
        {
            // New settings start with an empty user filter, an empty And() quick-search expression
            // and an empty search string; only sort, order, columns and the application filter
            // come from the caller.
            var settings = new ListUserSettings
                                      {
                                          ServerIP = serverIp,
                                          ViewType = viewType,
                                          Columns = columns,
                                          NodeItemId = nodeItemId,
                                          PageProperties = new ConsolePageProperties
                                                               {
                                                                   SortBy = sortBy,
                                                                   Order = order,
                                                                   UserFilter = new FiltersControlRows(),
                                                                   QuickSearch = FilterExpressions.And(),
                                                                   ApplicationFilter = applicationFilter,
                                                                   QuickSearchString = "",
                                                                   PageSize = PageSize
                                                               }
                                      };

            // Dictionary.Add throws ArgumentException if settings already exist for the same
            // server, view type name and node id.
            userSettings.Add(UserSettingsKey(serverIp, viewType, nodeItemId), settings);

            return settings;
        }
        
        /// <summary>
        /// Passes the server IP and all four delegates unchanged to the Executer; the generic form
        /// hands the background result of type T to the foreground delegate.
        /// </summary>
        public void ASyncInvoke<T>(string serverIp, Func<T> backgroundMethod, Action<T> foregroundMethod, Action<Exception> handleError, Action finallyAction)
        {
            executer.ASyncInvoke(serverIp, backgroundMethod, foregroundMethod, handleError, finallyAction);
        }

        /// <summary>
        /// Same as the generic overload, but the background work returns nothing.
        /// </summary>
        public void ASyncInvoke(string serverIp, Action backgroundMethod, Action foregroundMethod, Action<Exception> handleError, Action finallyAction)
        {
            executer.ASyncInvoke(serverIp, backgroundMethod, foregroundMethod, handleError, finallyAction);
        }
        
        /// <summary>
        /// Initializes the specified server.
        /// </summary>
        /// <param name="serverIp">The server ip.</param>
        public void InitServer(string serverIp)
        {
            logger.InfoFormat("Initializing new server {0}", serverIp);

            // An IP already in adminApiLoaders is reported to the user and nothing else changes.
            if (adminApiLoaders.ContainsKey(serverIp))
            {
                environment.ShowErrorDialog(ManagementStrings.ServerAlreadyExists(), ManagementStrings.ConfigurationError());
                return;
            }

            // The root entry is keyed "ip;;0", which equals UserSettingsKey(ip, null, 0), so the
            // server is saved by OnSaveCustomData even with no views open and OnLoadCustomData
            // rebuilds the same key when NodeItemId is 0.
            userSettings.Add(UserSettingsKey(serverIp), new ListUserSettings { ServerIP = serverIp, ViewType = null });
            InitServerAccess(serverIp);
        }

        /// <summary>
        /// Initializes the server access to the specified server.
        /// </summary>
        /// <param name="serverIp">The server ip.</param>
        private void InitServerAccess(string serverIp)
        {
            // Loader and view request are registered before LoadComponents runs, so if loading
            // fails RemoveServer finds and removes them.
            AdminApiLoader adminApiLoader = new AdminApiLoader() { ServerIP = serverIp };
            adminApiLoaders.Add(serverIp, adminApiLoader);
            ViewRequest.Add(serverIp, new ViewRequest());

            LoadComponents(adminApiLoader);

            // Queued even when LoadComponents failed; then GetDeviceDomain throws
            // KeyNotFoundException in the background step and the error handler only logs a
            // warning.
            VerifyLicenseInfo(serverIp);
        }

        /// <summary>
        /// Verifies if the server license has expired.
        /// </summary>
        /// <param name="serverIp">The server ip to verify.</param>
        private void VerifyLicenseInfo(string serverIp)
        {
            // The background step fetches license info; the foreground step opens the license
            // presenter only when IsValidLicense rejects it; fetch errors are logged and nothing
            // is shown.
            ASyncInvoke(serverIp,
                () =>
                {
                    logger.DebugFormat("Getting updated license information from: {0}", serverIp);
                    return GetDeviceDomain(serverIp).GetLicenseInfo();
                },
                (licenseInfo) =>
                {
                    logger.DebugFormat("License information: {0}", licenseInfo);

                    if (!IsValidLicense(licenseInfo))
                    {
                        IMirageLicenseStandlonePresenter presenter = ClientEnvironment.CreateMirageLicenseStandalonePresenter(serverIp, environment, GetDeviceDomain(serverIp));
                        presenter.LicensePresenter.SetLicenseInfo(licenseInfo);
                        presenter.Show();
                    }                    
                },
                (e) =>
                {
                    logger.Warn("Unable to fetch license information: " + e.Message, e);

                    // just ignore... we are just validating here.
                },
                () =>
                {
                // do nothing...
                });
        }

        /// <summary>
        /// Handles a license failure when the product detects that the license has expired.
        /// </summary>
        /// <param name="context">The context in which to handle the failure.</param>
        public void HandleLicenseFailure(object context)
        {
            // The context is cast directly, so anything other than a string throws
            // InvalidCastException before any work is queued.
            var serverIp = (string)context;
            ASyncInvoke(serverIp,
                () =>
                {
                    logger.DebugFormat("Getting updated license information from: {0}", serverIp);
                    return GetDeviceDomain(serverIp).GetLicenseInfo();
                },
                (licenseInfo) =>
                {
                    logger.DebugFormat("License information: {0}", licenseInfo);

                    // Unlike VerifyLicenseInfo, the presenter is shown without checking validity,
                    // since this path runs after an expiry was already detected.
                    IMirageLicenseStandlonePresenter presenter = ClientEnvironment.CreateMirageLicenseStandalonePresenter(serverIp, environment, GetDeviceDomain(serverIp));
                    presenter.LicensePresenter.SetLicenseInfo(licenseInfo);
                    presenter.Show();
                },
                (e) =>
                {
                    logger.Warn("Unable to fetch license information: " + e.Message, e);
                    // If the license cannot be fetched, the user still sees an expired-license
                    // notice.
                    environment.ShowErrorDialog(ManagementStrings.LicenseNotice(), ManagementStrings.LicenseHasExpired());
                },
                () =>
                {
                    // do nothing...
                });
        }

        /// <summary>
        /// Determines whether the specified license information is valid, by checking the expiration date.
        /// </summary>
        /// <param name="licenseInfo">The license information.</param>
        /// <returns>Whether the specified license is valid.</returns>
        private bool IsValidLicense(LicenseInfo licenseInfo)
        {
            // A missing license counts as invalid, so VerifyLicenseInfo shows the license
            // presenter when the server returns null.
            if (licenseInfo == null)
            {
                return false;
            }

            // Strictly later than the current UTC time: an expiration equal to now counts as
            // expired.
            return licenseInfo.Expiration > DateTime.UtcNow;
        }

        /// <summary>
        /// the key to be used for savings user settings.
        /// </summary>
        /// <param name="serverIp">The server Ip.</param>
        /// <returns>The key to get user settings.</returns>
        private static string UserSettingsKey(string serverIp)
        {
            return serverIp + ";;0";
        }

        /// <summary>
        /// the key to be used for savings user settings.
        /// </summary>
        /// <param name="serverIp">The server ip.</param>
        /// <param name="viewType">Type of the view.</param>
        /// <param name="nodeId">The node ID.</param>
        /// <returns>THe key to get user settings.</returns>
        private static string UserSettingsKey(string serverIp, Type viewType, int nodeId)
        {
            string viewTypeStr = viewType == null ? "" : viewType.Name;
            return serverIp + ";" + viewTypeStr + ";" + nodeId;
        }

        /// <summary>
        /// Called when [custom data].
        /// </summary>
        /// <param name="customData">The custom data.</param>
        public void OnLoadCustomData(byte[] customData)
        {
            IList<string> serversList = new List<string>();
            // The cast throws InvalidCastException if the data deserializes to anything other than
            // a ListUserSettings array.
            ListUserSettings[] allUserSettings = (ListUserSettings[])BinarySerializer.DeSerialize(customData);
            if (allUserSettings == null)
            {
                // Nothing was saved -> there is nothing to restore
                environment.ShowErrorDialog(ManagementStrings.ConfigurationFailed(), ManagementStrings.ErrorOccurred());
                return;
            }

            foreach (var settings in allUserSettings)
            {
                // Dictionary.Add throws on a duplicate key, for example if the same server was
                // already added through InitServer before this data was loaded.
                userSettings.Add(UserSettingsKey(settings.ServerIP, settings.ViewType, settings.NodeItemId), settings);
                
                // collect each server once.
                if (!serversList.Contains(settings.ServerIP))
                {
                    serversList.Add(settings.ServerIP);
                }
            }

            foreach (string serverIp in serversList)
            {
                // Entries with a null or empty IP keep their settings but start no server
                // connection.
                if (!string.IsNullOrEmpty(serverIp))
                {
                    logger.InfoFormat("Initializing existing server {0}", serverIp);
                    // InitServerAccess is called directly, skipping InitServer's duplicate check
                    // and root-entry insert, because the restored array already holds the root
                    // entries.
                    InitServerAccess(serverIp);
                }
            }
        }

        /// <summary>
        /// Called when [Shutdown].
        /// </summary>
        public void OnShutdown()
        {
            // The Executer is stopped before channels close; unlike RemoveServer, an exception
            // from CloseChannel here is not caught and stops the loop.
            executer.Stop();
            foreach (AdminApiLoader adminApiLoader in adminApiLoaders.Values)
            {
                adminApiLoader.CloseChannel();
            }
        }

        /// <summary>
        /// Gets the device domain.
        /// </summary>
        /// <param name="serverIp">The server Ip.</param>
        /// <returns>THe device domain.</returns>
        public IManagementApi GetDeviceDomain(string serverIp)
        {
            // The indexer throws KeyNotFoundException for a server whose admin API never loaded or
            // that RemoveServer already removed.
            return deviceDomains[serverIp];
        }
        
        /// <summary>
        /// Loads the server.
        /// </summary>
        /// <param name="adminApiLoader">The admin API loader.</param>
        private void LoadComponents(AdminApiLoader adminApiLoader)
        {
            var serverIp = adminApiLoader.ServerIP;
            try
            {
                // On failure RemoveServer undoes the registration from InitServerAccess; fatal
                // exceptions are then rethrown and all others are logged and shown as a connection
                // error.
                adminApiLoader.LoadAdminApi();
            }
            catch (Exception ex)
            {
                RemoveServer(serverIp);
                if (ExceptionUtils.IsExceptionFatal(ex))
                {
                    throw;
                }
                logger.Error("Unable to load server", ex);
                environment.ShowErrorDialog(ManagementStrings.UnknownHost(), ManagementStrings.ConnectionToServerFailed());
                return;
            }

            // Runs before the device domain is created; errors inside it are only logged and do
            // not stop loading.
            ShowHighAvailabilityMessageIfRequired(adminApiLoader);
            // The device domain is recorded for the server before any tree or permission work, so
            // GetDeviceDomain works from here on.
            IManagementApi deviceDomain = new ManagementApi(adminApiLoader.AdminApi);

            // Update server with device domain.
            deviceDomains.Add(serverIp, deviceDomain);

            // The tree presenter is created for the first server only, and its Remove event goes
            // to RemoveServer so removal from the tree runs the same cleanup.
            if (TreePresenter == null)
            {
                TreePresenter = new ManagementTreePresenter(environment.MirageRootNode, environment);
                TreePresenter.Remove += RemoveServer;
            }

            // The server node appears at once; its subtree is filled in later by PermissionsLoaded
            // once the version check and permissions succeed.
            TreePresenter.AddServerNode(serverIp);
            
            CreateServerSubtree(serverIp, deviceDomain);
        }

        /// <summary>
        /// Shows a high availability warning message if the server specifies one.
        /// </summary>
        /// <param name="adminApiLoader">Admin API loader.</param>
        private void ShowHighAvailabilityMessageIfRequired(AdminApiLoader adminApiLoader)
        {
            try
            {
                var highAvailabilityWarningMessage = adminApiLoader.ManagementHighAvailabilityWarningMessage();
                if (!string.IsNullOrEmpty(highAvailabilityWarningMessage))
                {
                    environment.ShowErrorDialog(highAvailabilityWarningMessage, ManagementStrings.InstallSecondManagementForHighAvailabilityDueToVolumeLoadTitle());
                }
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("Failed to check for ManagementHighAvailabilityWarningMessage, ex: {0}", ex);
            }
        }

        /// <summary>
        /// Creates the server sub tree.
        /// </summary>
        /// <param name="serverIp">The server ip.</param>
        /// <param name="deviceDomain">The device domain.</param>
        private void CreateServerSubtree(string serverIp, IManagementApi deviceDomain)
        {
            // These locals are captured by both lambdas: the background step writes them and the
            // foreground step reads them.
            bool versionMatch = false;
            PermissionsListInfo permissions = null;
            Version consoleVersion = null, severVersion = null;

            ASyncInvoke(serverIp, () =>
            {
                consoleVersion = typeof(ManagementUiLoader).Assembly.GetName().Version;
                severVersion = deviceDomain.GetServerVersion();

                // With "overrideManagementSnapinVersionCheck" set to true, any server version is
                // accepted.
                var overrideVersionCheck = ConfigEnvironment.GetConfigBool("overrideManagementSnapinVersionCheck", false);
                if (!overrideVersionCheck && !severVersion.IsAbiCompatible(consoleVersion))
                {
                    versionMatch = false;
                }
                else
                {
                    versionMatch = true;
                    // Permissions are fetched only when the versions are compatible; on a mismatch
                    // they stay null and are never used.
                    permissions = deviceDomain.GetPermissions();
                }    
            },
            () =>
            {
                if (!versionMatch)
                {
                    // On a mismatch the user sees both versions and the server is removed
                    // completely.
                    environment.ShowErrorDialog(ManagementStrings.ConsoleAndServerVersionsDoNotMatch(consoleVersion, severVersion),
                        ManagementStrings.ConnectionToServerFailed());
                    RemoveServer(serverIp);
                }
                else
                {
                    // The feature configuration is registered before PermissionsLoaded builds the
                    // subtree.
                    ServerFeaturesConfiguration.Instance().AddConfiguration(serverIp, new FeaturesConfiguration());
                    PermissionsLoaded(serverIp, permissions);
                }
            },
            (e) =>
            {
                // Communication errors are logged by message only; other exceptions are logged
                // with their full details.
                if (ManagementCommunicationErrors.IsCommunicationError(e))
                {
                    logger.Info("Could not retrieve server version and user permissions: " + e.Message);
                }
                else
                {
                    logger.Info("Could not retrieve server version and user permissions:", e);
                }

                // Instead of giving up, a PermissionsLoader retries the version check and
                // permission fetch, reporting back through PermissionsLoaded or
                // ServerVersionMismatch.
                PermissionsLoader permissionsLoader =
                    new PermissionsLoader(deviceDomain, serverIp, PermissionsLoaded, ServerVersionMismatch);
                permissionsLoaders.Add(serverIp, permissionsLoader);

                // This is the Windows Forms timer, whose Interval is in milliseconds, so a retry
                // is attempted every 5 seconds.
                Timer permissionsLoaderTimer = new Timer
                                                   {
                                                       Interval = 5000
                                                   };
                permissionsLoader.Timer = permissionsLoaderTimer;
                permissionsLoaderTimer.Tick += permissionsLoader.ReloadPermissions;
                permissionsLoaderTimer.Enabled = true;

                // The user is told of the communication error while the server node stays in the
                // tree and retries continue.
                environment.ShowInfoDialog(ManagementStrings.ServerCommunicationError(serverIp), ManagementStrings.ServerConnection());
            },
            null);
        }

        /// <summary>
        /// Called by a PermissionsLoader on a version mismatch; it shows the same dialog as the
        /// foreground step in CreateServerSubtree and removes the server.
        /// </summary>
        private void ServerVersionMismatch(string serverIp, Version consoleVersion, Version severVersion)
        {
            environment.ShowErrorDialog(
                        ManagementStrings.ConsoleAndServerVersionsDoNotMatch(consoleVersion, severVersion),
                        ManagementStrings.ConnectionToServerFailed());
            RemoveServer(serverIp);
        }

        /// <summary>
        /// Called when [save custom data].
        /// </summary>
        public byte[] OnSaveCustomData()
        {
            // Saves every settings entry, including each server's root entry, so OnLoadCustomData
            // can reconnect every server as well as restore its views.
            ListUserSettings[] allUserSettings = new ListUserSettings[userSettings.Count];
            userSettings.Values.CopyTo(allUserSettings, 0);
            return BinarySerializer.Serialize(allUserSettings);
        }

        /// <summary>
        /// Permissionses the loaded.
        /// </summary>
        /// <param name="permissions">The permissions.</param>
        private void PermissionsLoaded(string serverIp, PermissionsListInfo permissions)
        {
            // Called from CreateServerSubtree's foreground step or from a PermissionsLoader timer
            // tick.
            try
            {
                UserActionPermissions.AddServerUserPermissions(serverIp, permissions);
                TreePresenter.CreateServerSubTree(serverIp);

                // The event is copied to a local before the null check so an unsubscribe between
                // the check and the call cannot cause a null invocation.
                Action<IManagementSnapin, string> afterLoad = AfterLoad;
                if (afterLoad != null)
                {
                    afterLoad(environment, serverIp);
                }
            }
            catch (Exception ex)
            {
                if (ManagementCommunicationErrors.IsCommunicationError(ex))
                {
                    logger.Info("Could not retrive user permissions: " + ex.Message);
                }
                else
                {
                    logger.Info("Could not retrive user permissions:", ex);
                }

                // Any failure removes the server completely before the exception is rethrown to
                // the caller.
                RemoveServer(serverIp);

                throw;
            }
        }

        /// <summary>
        /// Inits the root.
        /// </summary>
        public void InitRoot()
        {
            // Builds the getting-started node with its single child view and attaches it under the
            // snap-in's root node.
            IManagementTreeNode getStartedNode = ClientEnvironment.NodeTypes.CreateManagementTreeNode(environment, true, ManagementStrings.GettingStarted(), "getting_started", "getting_started", NodeType.RootNode, null);
            getStartedNode.Add(ManagementStrings.GettingStarted(), ClientEnvironment.NodeTypes.GettingStartedViewType, ClientEnvironment.NodeTypes.GettingStartedContainerType);
            environment.MirageRootNode.ChildNodes.Add(getStartedNode);           
        }

        #endregion Methods

        #region --Subclasses (1)--

        /// <summary>
        /// Functionality for loading permissions.
        /// </summary>
        private class PermissionsLoader : IDisposable
        {
            /// <summary>
            /// The device domain used for the retried version check and permission fetch.
            /// </summary>
            private readonly IManagementApi deviceDomain;
            private readonly string serverIp;
            private readonly Action<string, PermissionsListInfo> permissionsLoaded;
            private readonly Action<string, Version, Version> notifyVersionMismatch;
            /// <summary>
            /// Must be assigned before Dispose or ReloadPermissions runs; CreateServerSubtree sets
            /// it right after construction.
            /// </summary>
            public Timer Timer { private get; set; }

            public PermissionsLoader(IManagementApi deviceDomain, string serverIp, Action<string, PermissionsListInfo> permissionsLoaded, Action<string, Version, Version> notifyVersionMismatch)
            {
                this.deviceDomain = deviceDomain;
                this.serverIp = serverIp;
                this.permissionsLoaded = permissionsLoaded;
                this.notifyVersionMismatch = notifyVersionMismatch;
            }

            public void Dispose()
            {
                // Disposing the loader disposes only its timer; RemoveServer calls this when it
                // removes the server.
                this.Timer.Dispose();
            }

            public void ReloadPermissions(object state, EventArgs e)
            {
                try
                {
                    // The timer is disabled first so no new tick starts while the remote calls are
                    // still running.
                    Timer.Enabled = false;

                    // Compare version between the server and the local snapin... if not matching then notify the user.
                    Version consoleVersion = typeof(ManagementUiLoader).Assembly.GetName().Version;
                    Version severVersion = deviceDomain.GetServerVersion();
                    var overrideVersionCheck = ConfigEnvironment.GetConfigBool("overrideManagementSnapinVersionCheck", false);
                    if (!overrideVersionCheck && !severVersion.IsAbiCompatible(consoleVersion))
                    {
                        // On a mismatch the timer stays disabled and the callback removes the
                        // server, which also disposes this loader.
                        notifyVersionMismatch(serverIp, consoleVersion, severVersion);
                        return;
                    }

                    PermissionsListInfo permissions = deviceDomain.GetPermissions();
                    // On success the timer is disposed before the callback, so no further retries
                    // happen.
                    ServerFeaturesConfiguration.Instance().AddConfiguration(serverIp, new FeaturesConfiguration());
                    Timer.Dispose();

                    permissionsLoaded(serverIp, permissions);
                }
                catch (Exception)
                {
                    // Any failure, including one thrown back by the permissionsLoaded callback,
                    // enables the timer again for another attempt 5 seconds later.
                    Timer.Enabled = true;
                }
            }
        }

        #endregion Subclasses

    }

    #region --ViewRequestImp--

    /// <summary>
    /// View request implementation.
    /// </summary>
    public class ViewRequest : IViewRequest
    {
        #region --Properties (8)--

        /// <summary>
        /// Plain settable properties with no logic; InitServerAccess stores one new instance per
        /// server, so every property starts at its default until callers set it.
        /// </summary>
        public ContainerInfo ContainerInfo { get; set; }
        
        public Management.Common.ManagementCvdInfo CvdInfo { get; set; }

        public BaseImageInfo BaseImageInfo { get; set; }

        public PvdId TransactionPvdId { get; set; }

        public TaskInfo TaskInfo { get; set; }

	    public string SysReportLocation { get; set; }

        public EventRequest EventRequest { get; set; }

        public ElementProperties CvdOrderBy { get; set; }

        public object[] Devices { get; set; }
        #endregion Properties
    }

    #endregion --ViewRequestImp--
}
