/*
 * Registers this machine's MongoDB data node and arbiter in the management database and writes
 * their YAML config files. It starts, stops and checks the local Windows services, and keeps the
 * replica set's membership matching the database rows. ConfigureLocalNode drives the usual flow:
 * read the local node row, set up authentication if needed, rewrite the config, restart only when
 * the file changed, then add or remove replica members. Credentials and the key come from
 * ConfigEnvironment first, then from a static cache shared by all instances, then from the
 * database. Several loops use fixed retry counts and Thread.Sleep pauses, so most public methods
 * block for seconds or minutes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Instrumentation;
using System.Net;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Driver;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem.BatchingUnit;
using Ralsalia.Server.Common.Management.Server.Server.Modules;

namespace Ralsalia.Server.Common.MongoServices
{
    public class MongoConfigurer : IMongoConfigurer
    {
        public const string ConfigurationFilePathKey = "CONFIG_FILE_PATH";
        public const string MongoDataDirKey = "MONGO_DATA_DIR";
        public const string MongoPortKey = "MONGO_PORT";
        public const string MongoLogDirKey = "MONGO_LOG_FILE";
        private const string StartModeDisabled = "Disabled";
        private const string mongodLock = "mongod.lock";
        private const string WiredtigerTurtle = "WiredTiger.turtle";
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(MongoConfigurer));
        /// <summary>
        /// Static cache of credential and key values read straight from the database by
        /// TryGetCredentialsDirectly. It is shared by every instance and the static helpers, and a
        /// key's first value is kept: later values for the same name are not stored.
        /// </summary>
        private static readonly IDictionary<string, string> replicaUserConfig = new Dictionary<string, string>();

        protected readonly IManagementStorageOperations managementStorageOperations;
        protected readonly ICommonStorageOperations commonStorageOperations;
        protected readonly IStorage db;
        protected readonly IManagementServiceManager mongoServiceManager;
        protected readonly IMongoMetricManager metricManager;
        /// <summary>
        /// Root for the data node's config and log files; may be relative. The key file path comes
        /// from MongoDbUtils instead, not from this directory.
        /// </summary>
        private readonly string installationDir;
        private readonly IMongoReplsetOperations mongoReplsetOperations;
        /// <summary>
        /// configPath and logPath are set once in the constructor and used by ConfigureLocalNode
        /// and RenameMongoNode for the data node only; arbiter paths are built from the volume in
        /// UpdateLocalArbiterConfig.
        /// </summary>
        private string configPath;
        private string logPath;

        public MongoConfigurer(IPureDatabaseEnvironment dbEnvironment, IManagementServiceManager mongoServiceManager, string installationDir, IMongoReplsetOperations mongoReplsetOperations, IMongoMetricManager metricManager)
        {
            this.metricManager = metricManager;
            managementStorageOperations = dbEnvironment.ManagementStorageOperations;
            commonStorageOperations = dbEnvironment.CommonStorageOperations;
            db = dbEnvironment.Storage;
            this.mongoServiceManager = mongoServiceManager;
            this.installationDir = installationDir;
            // A null or empty installationDir falls back to a relative folder, so the config and
            // log paths then resolve against the process working directory.
            if (string.IsNullOrEmpty(this.installationDir))
            {
                this.installationDir = @"MongoDB\";
            }

            this.mongoReplsetOperations = mongoReplsetOperations;
            configPath = Path.Combine(this.installationDir, @"config\mongod1.cfg");
            logPath = Path.Combine(this.installationDir, @"logs\mongod1.log");
        }

        /// <summary>
        /// Builds an arbiter row for this server on port 27018 and tries to start its service, but
        /// only inserts the row when no row has this machine name and port 27018. The service start
        /// is attempted on every call, even when the row already exists.
        /// </summary>
        public virtual void AddLocalArbiterToDbIfRequired(string volume, ServerNode serverNode)
        {
            if (serverNode == null)
            {
                logger.ErrorFormat("Mongo server in {0} tried to register with server null", Environment.MachineName);
                return;
            }

            // The arbiter starts inactive; ConfigureArbiters later decides whether it votes.
            // Running is the assumed status and is changed to Stopped below if the key check or
            // the start fails.
            MongoServerNode localNode = new MongoServerNode
                {
                    HostName = serverNode.Server,
                    ServiceName = "EvteToMirageMongoDBArbiter",
                    Port = 27018,
                    CreationTime = DateTime.Now,
                    IsActive = false,
                    MongoServiceStatus = ServiceControllerStatus.Running,
                    VolumePath = Path.Combine(volume, "MongoArbiterData"),
                    Server = serverNode,
                    VolumeHaveEnoughSpace = true
                };

            // VerifySecurityKey(false) checks the arbiter's own key file path. Because of
            // short-circuiting, a failed key check skips the start attempt entirely.
            if (!VerifySecurityKey(false) || !StartMongoServiceWithRetry(localNode))
            {
                localNode.MongoServiceStatus = ServiceControllerStatus.Stopped;
            }

            var allNodes = db.RunQuery(session => managementStorageOperations.GetMongoServerNodes(session));

            // The existence check uses Environment.MachineName, while the row stores
            // serverNode.Server as HostName, so the two must match for a second call to be a
            // no-op.
            if (IsLocalNodeHostNameAlreadyInDb(allNodes, 27018) == null)
            {
                db.RunUpdate(session => managementStorageOperations.AddMongoServerNode(session, localNode));
            }
        }

        /// <summary>
        /// Order matters: the host-name check and the server-id check may each repair an existing
        /// row and return before any insert. With a null serverNode both checks fall through
        /// harmlessly, so the null check only matters when no row exists yet.
        /// </summary>
        public virtual void AddLocalNodeToDbIfRequired(ServerNode serverNode)
        {
            var allNodes = db.RunQuery(session => managementStorageOperations.GetMongoServerNodes(session));

            if (CheckIfHostAlreadyExistInDb(serverNode, allNodes))
            {
                return;
            }

            if (CheckIfServerIsAlreadyAssignedToMongoNode(serverNode, allNodes))
            {
                return;
            }

            if (serverNode == null)
            {
                logger.ErrorFormat("Mongo server in {0} tried to register with server null", Environment.MachineName);
                return;
            }

            // Resolving the volume also creates the directory, so the folder exists before the row
            // that points to it is stored.
            var volume = GetMongoLocalVolumeFromConfig();

            // A new data node starts active with a Stopped status on port 27017;
            // ConfigureLocalNode later writes its config and starts the service.
            var newNode = new MongoServerNode
                {
                    HostName = serverNode.Server,
                    ServiceName = "EvteToMirageMongoDB",
                    Port = 27017,
                    CreationTime = DateTime.Now,
                    IsActive = true,
                    MongoServiceStatus = ServiceControllerStatus.Stopped,
                    VolumePath = volume,
                    Server = serverNode,
                    VolumeHaveEnoughSpace = true
                };

            db.RunUpdate(session => managementStorageOperations.AddMongoServerNode(session, newNode));
        }

        /// <summary>
        /// Reads mongoDbLocalVolume, defaulting to the constant local folder plus Data, and always
        /// appends a MongoDB subfolder. For example, a configured X\Vol becomes X\Vol\MongoDB.
        /// </summary>
        private string GetMongoLocalVolumeFromConfig()
        {
            var volume = Path.Combine(ConfigEnvironment.GetConfigString("mongoDbLocalVolume", GetDefaultLocalMongoPath()), "MongoDB");

            if (!Directory.Exists(volume))
            {
                Directory.CreateDirectory(volume);
            }

            return volume;
        }

        private string GetDefaultLocalMongoPath()
        {
            return Path.Combine(Constants.DefaultMongoDbLocalFolder, "Data");
        }

        /// <summary>
        /// Finds a row already linked to this server's ID. If that row's host name differs, it is
        /// renamed to the server's current name and saved, and true is returned either way when a
        /// row exists. A null serverNode never matches, so the result is false.
        /// </summary>
        protected bool CheckIfServerIsAlreadyAssignedToMongoNode(ServerNode serverNode, IList<MongoServerNode> allNodes)
        {
            var existingMongoedServerAssoicatedToLocalNode = allNodes.FirstOrDefault(n => serverNode != null && n.Server.ID == serverNode.ID);

            if (existingMongoedServerAssoicatedToLocalNode != null && serverNode != null && existingMongoedServerAssoicatedToLocalNode.HostName != serverNode.Server)
            {
                logger.WarnFormat("MongoServerNode name changed");
                existingMongoedServerAssoicatedToLocalNode.HostName = serverNode.Server;
                db.RunUpdate(s => managementStorageOperations.UpdateMongoServerNodes(s, new List<MongoServerNode>() { existingMongoedServerAssoicatedToLocalNode }));
                return true;
            }

            return existingMongoedServerAssoicatedToLocalNode != null;
        }

        /// <summary>
        /// Finds the data node row (port 27017) for this machine name. If it is linked to a
        /// different server ID, it is relinked and saved. Any found row returns true, so the caller
        /// skips inserting.
        /// </summary>
        protected bool CheckIfHostAlreadyExistInDb(ServerNode serverNode, IList<MongoServerNode> allNodes)
        {
            var localNode = IsLocalNodeHostNameAlreadyInDb(allNodes, 27017);

            if (localNode != null && serverNode != null && localNode.ServerId != serverNode.ID)
            {
                logger.WarnFormat("MongoServerNode connected to a different ServerNode");
                localNode.ServerId = serverNode.ID;
                db.RunUpdate(s => managementStorageOperations.UpdateMongoServerNodes(s, new List<MongoServerNode>() { localNode }));
                return true;
            }

            return localNode != null;
        }

        /// <summary>
        /// GetLocalMongoServerNodeFromDb is not null-checked here; an inactive node has its service
        /// stopped and disabled instead of configured.
        /// </summary>
        public void ConfigureLocalNode()
        {
            var localNode = GetLocalMongoServerNodeFromDb();

            if (!localNode.IsActive)
            {
                StopAndDisableMongoServiceIfStarted(localNode);
                return;
            }

            var allNodes = db.RunQuery(session => managementStorageOperations.GetMongoServerNodes(session));

            // Authentication setup can rewrite the config and restart mongod itself. It can also
            // throw after five failed attempts, which aborts the rest of this method.
            if (UseMongoAuthentication())
            {
                EnableMongoAuthenticationIfRequired(localNode, allNodes, configPath, logPath);
            }

            // The normal config, with security and replication sections, is written here. This
            // also replaces the maintenance config left by credential creation during the
            // authentication step.
            var fileChanged = UpdateNodeConfigFile(configPath, logPath, localNode.VolumePath, localNode.Port.ToString(CultureInfo.InvariantCulture), GetMongoSecurityFilePath(), false);
            // forceRestart is the fileChanged flag, so an unchanged config means no restart;
            // verifyMongoResponse makes success also require the port to answer.
            var started = StartMongoServiceWithRetry(localNode, fileChanged, true);
            if (!started)
            {
                logger.ErrorFormat("Failed to start mongo service: {0}", localNode.ToString());
            }

            // The replica set is reconciled even when the start failed; a failure is only logged.
            InitializeReplicaset(localNode, allNodes);
        }

        protected virtual MongoServerNode GetLocalMongoServerNodeFromDb()
        {
            // Looks the row up by the data node's service name, so this always returns the data
            // node record, never the arbiter.
            return db.RunQuery(session => managementStorageOperations.GetLocalMongoServerNode(session, "EvteToMirageMongoDB"));
        }

        private static bool UseMongoAuthentication()
        {
            // Authentication is on unless the config explicitly disables it; the same flag decides
            // both the config file's security section and the connection string's credentials.
            return ConfigEnvironment.GetConfigBool("useMongoAuthenticaton", true);
        }

        /// <summary>
        /// Compares the key file's text with the key from GetSecurityKeyFile using an exact ordinal
        /// match, and rewrites the file when they differ. A missing file reads as empty, so it is
        /// created on the first mismatch. Only IOException is caught; the exception thrown when no
        /// key is found propagates to the caller.
        /// </summary>
        public bool VerifySecurityKey(bool isMgmt = true)
        {
            try
            {
                var securityKeyFile = string.Empty;
                if (File.Exists(GetMongoSecurityFilePath(isMgmt)))
                {
                    securityKeyFile = File.ReadAllText(GetMongoSecurityFilePath(isMgmt));
                }

                var dbKey = GetSecurityKeyFile();
                if (string.Equals(securityKeyFile, dbKey))
                {
                    return true;
                }

                logger.Info("Mongo security key on file doesn't match key in database, re-writing key.");

                if (string.IsNullOrEmpty(dbKey))
                {
                    return false;
                }

                File.WriteAllText(GetMongoSecurityFilePath(isMgmt), dbKey);
                return true;
            }
            catch (IOException ioex)
            {
                logger.WarnFormat("Failed to verify mongo security key against db key", ioex);
                return false;
            }
        }

        /// <summary>
        /// Checks three sources in order on each attempt: ConfigEnvironment, the static cache, then
        /// the database config row. The first non-empty value wins. With 10 attempts and a 3 s
        /// pause after each miss, a missing key blocks about 30 s before the exception.
        /// </summary>
        private string GetSecurityKeyFile()
        {
            for (var count = 0; count < 10; count++)
            {
                var securityFile = ConfigEnvironment.GetConfigString("mongoSecurityKey");
                if (string.IsNullOrEmpty(securityFile))
                {
                    replicaUserConfig.TryGetValue("mongoSecurityKey", out securityFile);
                }

                if (string.IsNullOrEmpty(securityFile))
                {
                    logger.Info("Security key is empty in ConfigObject, fetching from DB");

                    var securityKeyconfig = db.RunQuery(session => commonStorageOperations.GetServerConfigParam(session, "mongoSecurityKey"));
                    if (securityKeyconfig != null && !string.IsNullOrEmpty(securityKeyconfig.Value))
                    {
                        return securityKeyconfig.Value;
                    }

                    logger.InfoFormat("Security key is empty in DB, sleeping... {0}", count);
                }
                else
                {
                    return securityFile;
                }

                Thread.Sleep(3000);
            }

            throw new Exception("Security key not found in DB");
        }

        /// <summary>
        /// Up to five attempts, each running the same steps in this order: ensure credentials
        /// exist, sync the key file, restore the normal config and restart if it changed, then ask
        /// for the connection status. NotConnected and Unknown move to the next attempt, as does
        /// any exception. Every other status ends the method.
        /// </summary>
        private void EnableMongoAuthenticationIfRequired(MongoServerNode node, IList<MongoServerNode> nodes, string configPath, string logPath)
        {
            for (var retryCounter = 0; retryCounter < 5; retryCounter++)
            {
                try
                {
                    MakeSureMongoCredentialsExistInDb();
                    VerifySecurityKey();
                    RevertToPreviousMongoState(node, configPath, logPath);
                    var authenticationStatus = mongoReplsetOperations.GetConnectionStatus(nodes);

                    if (authenticationStatus != MongoConnectionStatus.Configured)
                    {
                        logger.DebugFormat("authentication status check result: {0}", authenticationStatus);
                    }

                    if (authenticationStatus == MongoConnectionStatus.NotConnected || authenticationStatus == MongoConnectionStatus.Unknown)
                    {
                        continue;
                    }

                    // With no users yet, mongod is restarted on the maintenance config, which has
                    // no security or replication sections, so the user can be created without
                    // logging in. The normal config is restored later by ConfigureLocalNode.
                    if (authenticationStatus == MongoConnectionStatus.CredentialsNotSet)
                    {
                        logger.InfoFormat("Mongo db replica wasn't found creating credentials");

                        CreateMaintenanceConfigFile(configPath, logPath, node.VolumePath, node.Port.ToString(CultureInfo.InvariantCulture), GetMongoSecurityFilePath());
                        StartMongoServiceWithRetry(node, true, true);
                        mongoReplsetOperations.CreateMongoUser(node);
                        logger.InfoFormat("Mongo credentials updated successfully");
                        return;
                    }

                    return;
                }
                catch (Exception ex)
                {
                    logger.ErrorFormat("Failed to check and create Mongo authnetication if required, node: {0}, configPath: {1}, logPath: {2}, retry: {3}, ex: {4}", node, configPath, logPath, retryCounter, ex);
                }
            }

            // After five failed attempts, the normal config is restored before the exception so
            // the node is not left on a maintenance config.
            RevertToPreviousMongoState(node, configPath, logPath);
            throw new Exception("Failed at EnableMongoAuthenticationIfRequired, retry exceeded");
        }

        /// <summary>
        /// Writes the normal config, with auth as configured and replication enabled. mongod is
        /// restarted only when the file changed, otherwise it is just started if stopped, and both
        /// cases wait for the port to answer.
        /// </summary>
        protected virtual void RevertToPreviousMongoState(MongoServerNode node, string configPath, string logPath)
        {
            logger.Trace("Setting Mongo default config");
            var changed = UpdateNodeConfigFile(configPath, logPath, node.VolumePath, node.Port.ToString(CultureInfo.InvariantCulture), GetMongoSecurityFilePath(), false);

            if (changed)
            {
                logger.InfoFormat("Configuration changed to default: {0}", changed);
            }

            StartMongoServiceWithRetry(node, changed, true);
        }

        /// <summary>
        /// Up to five checks 500 ms apart. Each miss loads the values straight from the database
        /// into the cache, so a later check can succeed through the cache fallback. The return
        /// value is ignored by EnableMongoAuthenticationIfRequired.
        /// </summary>
        private bool MakeSureMongoCredentialsExistInDb()
        {
            for (int i = 0; i < 5; i++)
            {
                var verifyUserInDb = VerifyUserAndPasswordAreSet();

                if (verifyUserInDb)
                {
                    logger.TraceFormat("Found mongo credentials in database");
                    return true;
                }

                TryGetCredentialsDirectly();
                Thread.Sleep(500);
            }

            return false;
        }

        private void TryGetCredentialsDirectly()
        {
            // Each parameter is read in its own try block so that one missing row does not prevent
            // the others from loading; a failed read adds nothing to the list.
            var configurations = db.RunQuery(session =>
                {
                    IList<ConfigEntity> ret = new List<ConfigEntity>();
                    try
                    {
                        ret.Add(commonStorageOperations.GetServerConfigParam(session, "mongoUserName"));
                    }
                    catch
                    {
                    }

                    try
                    {
                        ret.Add(commonStorageOperations.GetServerConfigParam(session, "mongoUserPassword"));
                    }
                    catch
                    {
                    }

                    try
                    {
                        ret.Add(commonStorageOperations.GetServerConfigParam(session, "mongoSecurityKey"));
                    }
                    catch
                    {
                    }

                    return ret;
                });

            foreach (var config in configurations)
            {
                // Rows with a null value are skipped, and an existing cache entry is never
                // overwritten.
                if (config != null && config.Value != null)
                {
                    ConfigEnvironment.GetConfigString(config.Name, config.Value);
                    if (!replicaUserConfig.ContainsKey(config.Name))
                    {
                        logger.DebugFormat("adding key: {0}", config.Name);
                        replicaUserConfig[config.Name] = config.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Falls back to the cache only when ConfigEnvironment returns null. An empty string from
        /// the config is returned as is.
        /// </summary>
        internal static string GetMongoReplicaUser()
        {
            var mongoUserName = ConfigEnvironment.GetConfigString("mongoUserName");

            if (mongoUserName == null && replicaUserConfig.ContainsKey("mongoUserName"))
            {
                logger.WarnFormat("Config environment claims it has mongo user name but value is null, getting directly stored value");
                return replicaUserConfig["mongoUserName"];
            }

            return mongoUserName;
        }

        /// <summary>
        /// The stored password is scrambled; it is descrambled before being returned, and the plain
        /// value ends up in the connection string. Null means no password in either source.
        /// </summary>
        internal static string GetMongoReplicaPassword()
        {
            var password = ConfigEnvironment.GetConfigString("mongoUserPassword");

            if (password == null)
            {
                if (!replicaUserConfig.ContainsKey("mongoUserPassword"))
                {
                    return null;
                }

                logger.WarnFormat("Config environment claims it has mongo password but value is null, getting directly stored value");
                password = replicaUserConfig["mongoUserPassword"];
            }

            Scrambler descrambler = new Scrambler();
            return descrambler.Descramble(password);
        }

        /// <summary>
        /// The arbiter log lives under the given volume, unlike the data node log, which is under
        /// the installation directory.
        /// </summary>
        protected virtual string GetMongoLogPath(string volume)
        {
            return Path.Combine(volume, @"logs\arbiter-mongod.log");
        }

        /// <summary>
        /// The data node and the arbiter each keep their own key file under their own install
        /// directory; isMgmt selects the data node's.
        /// </summary>
        protected virtual string GetMongoSecurityFilePath(bool isMgmt = true)
        {
            if (isMgmt)
            {
                return Path.Combine(MongoDbUtils.GetInstallDirectory(), "securityFile.txt");
            }
            else
            {
                return Path.Combine(MongoDbUtils.GetArbitterInstallDirectory(), "securityFile.txt");
            }
        }

        /// <summary>
        /// Only updates the in-memory node objects (service status and possibly IsActive); nothing
        /// is saved to the database here.
        /// </summary>
        public virtual void TryToStartMongoServices(IList<MongoServerNode> allNode, bool tryToStartIfDisabled = false)
        {
            foreach (var node in allNode)
            {
                try
                {
                    node.MongoServiceStatus = EnsureServiceIsRunning(node, tryToStartIfDisabled);
                }
                catch (InstanceNotFoundException ex)
                {
                    if (ConfigEnvironment.GetConfigBool("mongoRecoveryCanDeactivateNodes", true))
                    {
                        if (node.IsActive)
                        {
                            logger.Info("Marking node as inactive", ex);
                            node.IsActive = false;
                        }
                    }
                    else
                    {
                        logger.Trace("Not permitted to deactivate node", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Loads all nodes, recomputes which arbiters vote, and saves only the arbiter rows, inside
        /// a Serializable transaction so that concurrent refreshes do not interleave.
        /// </summary>
        public void RefreshNodeList()
        {
            db.RunUpdate(session =>
                {
                    var allNodes = GetAllNodes();
                    ConfigureArbiters(allNodes);
                    managementStorageOperations.UpdateMongoServerNodes(session, allNodes.Where(IsArbiter).ToList());
                }, System.Data.IsolationLevel.Serializable);
        }

        /// <summary>
        /// Matches each database node to a replSetGetStatus member whose name equals HostName:Port,
        /// ignoring case. The member's integer state is cast to MongoReplicaSetStatus. If no member
        /// has a name, every node becomes Unknown.
        /// </summary>
        public void UpdateReplSetStatus(IList<MongoServerNode> allNode)
        {
            BsonDocument status = mongoReplsetOperations.GetReplicaStatus(allNode);
            BsonArray statusArray = status["members"].AsBsonArray;

            foreach (var dbNode in allNode)
            {
                BsonValue node = null;

                if (statusArray.Any(m => m.IsBsonDocument && ((BsonDocument)m).Contains("name")))
                {
                    string nodeName = dbNode.HostName + ":" + dbNode.Port;
                    node = statusArray.FirstOrDefault(n => string.Equals(n["name"].AsString, nodeName, StringComparison.OrdinalIgnoreCase));
                }

                var statusBefore = dbNode.MongoReplicasetStatus;
                dbNode.MongoReplicasetStatus = node != null ? (MongoReplicaSetStatus)node["state"].AsInt32 : MongoReplicaSetStatus.Unknown;

                // Logs only on a change, so repeated polls with a stable state stay quiet.
                if (statusBefore != dbNode.MongoReplicasetStatus)
                {
                    logger.InfoFormat(dbNode.ToString());
                }
            }
        }

        /// <summary>
        /// The arbiter config is fixed to port 27018, the MongoArbiterData folder and the arbiter
        /// key file, without the cache size setting. The changed flag is discarded, so no restart
        /// follows.
        /// </summary>
        public void UpdateLocalArbiterConfig(string volume)
        {
            UpdateNodeConfigFile(
                    Path.Combine(volume, @"config\arbiter-mongod.cfg"),
                    GetMongoLogPath(volume),
                    Path.Combine(volume, "MongoArbiterData"),
                    27018.ToString(CultureInfo.InvariantCulture),
                    GetMongoSecurityFilePath(false),
                    isArbiter: true);
        }

        /// <summary>
        /// Runs the logRotate admin command through server-side Eval. A response with ok 1 is
        /// success; anything else is traced, and exceptions are logged as warnings, so this never
        /// throws.
        /// </summary>
        public void ResetMongoLog(string scrambledConnectionString)
        {
            const string ResetMongLogLogCommmand = "db = db.getSiblingDB('admin');db.runCommand( { logRotate : 1 } );";
            EvalArgs logCommand = new EvalArgs { Code = ResetMongLogLogCommmand };
            MongoDatabase mongoInstance;
            BsonValue response;

            try
            {
                mongoInstance = mongoReplsetOperations.GetLocalMongoDatabase(scrambledConnectionString);
                response = mongoInstance.Eval(logCommand);

                if (response["ok"].ToInt32() == 1)
                {
                    return;
                }

                logger.TraceFormat("failed rotating mongo logs error: {0}", response["errmsg"]);
            }
            catch (Exception ex)
            {
                logger.Warn("error trying to rotate mongo logs", ex);
            }
        }

        public static string CreateScrambledMongoConnectionString(IList<MongoServerNode> nodes, bool forceReplica, bool authenticate = true)
        {
            var activeNodes = nodes.Where(n => n.IsActive && !IsArbiter(n)).ToList();

            // When no data node is active, a scrambled placeholder is returned instead of a
            // connection string, so callers always receive a scrambled value.
            if (activeNodes.IsEmpty())
            {
                //If the replica is still isn't initialized scramble NotInitialized connectionString. 
                return new Scrambler().Scramble("MongoReplicaNotInitialized");
            }

            string[] hosts = activeNodes.Select(h => (h.HostName + ":" + h.Port)).ToArray();
            var authenticationDetails = GetMongoAuthenticationDetails(authenticate);
            string conStr;

            if (hosts.Length > 1 || forceReplica)
            {
                conStr = "mongodb://" + authenticationDetails + string.Join(",", AddIpAddressIfAvilable(activeNodes, hosts).ToArray()) + "/miragedb?replicaSet=mirageRS";
                return new Scrambler().Scramble(conStr);
            }

            conStr = "mongodb://" + authenticationDetails + string.Join(",", AddIpAddressIfAvilable(activeNodes, hosts).ToArray()) + "/miragedb";
            return new Scrambler().Scramble(conStr);
        }

        /// <summary>
        /// Credentials are added only when all three hold: the caller asked for them, auth is
        /// enabled, and both user and password resolve. Otherwise the connection string has no
        /// user:password@ part.
        /// </summary>
        private static string GetMongoAuthenticationDetails(bool authenticate)
        {
            if (!authenticate || !UseMongoAuthentication() || !VerifyUserAndPasswordAreSet())
            {
                return string.Empty;
            }

            return string.Format("{0}:{1}@", GetMongoReplicaUser(), GetMongoReplicaPassword());
        }

        /// <summary>
        /// Returns true only when both the user and the password resolve to non-null; the password
        /// lookup descrambles it as a side effect.
        /// </summary>
        public static bool VerifyUserAndPasswordAreSet()
        {
            var user = GetMongoReplicaUser() != null;
            var password = GetMongoReplicaPassword() != null;
            logger.TraceFormat("user is set: {0}, password is set: {1}", user, password);
            return user ? password : false;
        }

        /// <summary>
        /// Keeps every host:port entry and appends each node's IPv4 addresses with the same port,
        /// so a node whose name resolves to two IPv4 addresses contributes three entries. Any
        /// resolution error drops all IPs and returns only the host names.
        /// </summary>
        protected static string[] AddIpAddressIfAvilable(IList<MongoServerNode> activeNodes, string[] hosts)
        {
            var hostsList = new List<string>(hosts);

            if (ConfigEnvironment.GetConfigBool("useIpForMongoConnectionString", true))
            {
                try
                {
                    var ips = new List<String>();
                    foreach (var node in activeNodes)
                    {
                        var ipOfNode = Dns.GetHostAddresses(node.HostName).Where(x => x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).ToArray();
                        foreach (var ip in ipOfNode)
                        {
                            ips.Add(ip + ":" + node.Port);
                        }
                    }

                    hostsList.AddRange(ips.ToArray());
                }
                catch (Exception ex)
                {
                    logger.Error("Failed to resolve ip address:", ex);
                    return hosts;
                }
            }

            return hostsList.ToArray();
        }

        /// <summary>
        /// Arbiters are told apart only by their service name, never by port.
        /// </summary>
        public static bool IsArbiter(MongoServerNode node)
        {
            return "EvteToMirageMongoDBArbiter".Equals(node.ServiceName);
        }

        /// <summary>
        /// Matches the exact machine name (case-sensitive) together with the port; 27017 selects
        /// the data node and 27018 the arbiter.
        /// </summary>
        protected virtual MongoServerNode IsLocalNodeHostNameAlreadyInDb(IList<MongoServerNode> allNodes, long port)
        {
            return allNodes.FirstOrDefault(n => Environment.MachineName.Equals(n.HostName) && n.Port == port);
        }

        protected virtual List<MongoServerNode> GetAllNodes()
        {
            return db.RunQuery(session => managementStorageOperations.GetMongoServerNodes(session)).ToList();
        }

        /// <summary>
        /// A maintenance config is the normal config without the security and replication sections,
        /// so mongod runs standalone with no authentication.
        /// </summary>
        protected virtual bool CreateMaintenanceConfigFile(string configFilePath, string logPath, string dataPath, string port, string keyPath)
        {
            return UpdateNodeConfigFile(configFilePath, logPath, dataPath, port, keyPath, false, true);
        }

        /// <summary>
        /// Builds the YAML text in full, compares it with the current file after removing all
        /// whitespace, and writes it only when they differ. The return value tells callers whether
        /// a restart is needed. An unreadable or missing file reads as empty, so it is always
        /// written.
        /// </summary>
        protected virtual bool UpdateNodeConfigFile(string configFilePath, string logPath, string dataPath, string port, string keyPath, bool isArbiter, bool configureMaintenanceNode = false)
        {
            StringBuilder yamlFile = new StringBuilder();
            yamlFile.AppendLine("systemLog:");
            yamlFile.AppendLine("   destination: file");
            yamlFile.AppendFormat("   path: {0}", logPath);
            yamlFile.AppendLine();
            yamlFile.AppendLine("   logAppend: true");
            yamlFile.AppendLine("   quiet: true");
            yamlFile.AppendLine();
            yamlFile.AppendLine("storage:");
            yamlFile.AppendFormat("   dbPath: {0}", dataPath);
            yamlFile.AppendLine();
            yamlFile.AppendLine("   engine: wiredTiger");
            yamlFile.AppendLine("   journal:");
            yamlFile.AppendLine("      enabled: true");

            // Only data nodes get a WiredTiger cache limit (mongoCacheSizeGB, default 4); arbiters
            // keep the engine default.
            if (!isArbiter)
            {
                yamlFile.AppendLine("   wiredTiger:");
                yamlFile.AppendLine("      engineConfig:");
                yamlFile.AppendLine(string.Format("         cacheSizeGB: {0}", ConfigEnvironment.GetConfigNumericInt("mongoCacheSizeGB", 4)));
            }

            yamlFile.AppendLine();
            yamlFile.AppendLine("net:");
            yamlFile.AppendFormat(" port: {0}", port);
            yamlFile.AppendLine();
            yamlFile.AppendLine();
            yamlFile.AppendLine("operationProfiling:");
            yamlFile.AppendLine("   slowOpThresholdMs: 50000");

            if (!configureMaintenanceNode)
            {
                if (UseMongoAuthentication())
                {
                    yamlFile.AppendLine();
                    yamlFile.AppendLine("security:");
                    yamlFile.AppendLine("   keyFile: " + keyPath);
                    yamlFile.AppendLine("   authorization: enabled");
                }

                yamlFile.AppendLine();
                yamlFile.AppendLine("replication:");
                yamlFile.AppendLine("   replSetName: mirageRS");
                // The oplog size comes from mongoOplogSizeLimit, default 2048 MB.
                yamlFile.AppendLine(string.Format("   oplogSizeMB: {0}", ConfigEnvironment.GetConfigNumericInt("mongoOplogSizeLimit", 2048)));
            }

            string origConfig = GetOriginalConfig(configFilePath);
            string originalRemovedWhiteSpace = System.Text.RegularExpressions.Regex.Replace(origConfig, @"\s", "");
            string newFileRemovedWhiteSpace = System.Text.RegularExpressions.Regex.Replace(yamlFile.ToString(), @"\s", "");

            // Ignoring whitespace means indentation or line-ending changes alone do not trigger a
            // rewrite and restart.
            if (!string.Equals(originalRemovedWhiteSpace, newFileRemovedWhiteSpace, StringComparison.Ordinal))
            {
                logger.InfoFormat("Updating Mongo config file at {0} with logPath: {1}, dataPath: {2} and port: {3}", configFilePath, logPath, dataPath, port);
                File.WriteAllText(configFilePath, yamlFile.ToString(), Encoding.Default);
                return true;
            }

            return false;
        }

        private string GetOriginalConfig(string configFilePath)
        {
            try
            {
                return File.ReadAllText(configFilePath);
            }
            catch (Exception ex)
            {
                logger.WarnFormat("Failed to read original Mongo config from {0}, ex: {1}", configFilePath, ex);
                return "";
            }
        }

        /// <summary>
        /// Keeps the number of voters odd. With fewer than 2 active data nodes, arbiters are left
        /// untouched. An even count adds 1 arbiter; for example 2 nodes plus 1 arbiter gives 3
        /// voters. An odd count adds 2 arbiters only when at least 2 are available (3 plus 2 gives
        /// 5); otherwise it adds none and keeps 3.
        /// </summary>
        protected void ConfigureArbiters(IList<MongoServerNode> allNodes)
        {
            // Data nodes without a VolumePath are not counted as active here.
            var activeNodes = allNodes.Where(n => n.IsActive && n.VolumePath != null && !IsArbiter(n)).ToList();
            int numberOfAvailableArbitres = allNodes.Count(n => IsArbiter(n) && ServerNodeIsUp(n.Server));

            if (activeNodes.Count < 2)
            {
                return;
            }

            int numberOfArbitersToAdd = 0;
            if ((activeNodes.Count % 2) == 0)
            {
                numberOfArbitersToAdd = 1;
            }
            else
            {
                numberOfArbitersToAdd = numberOfAvailableArbitres < 2 ? 0 : 2;
            }

            logger.TraceFormat("Replica contains {0} active nodes, arbiters available {1} enabling {2} arbiters", activeNodes.Count(), numberOfAvailableArbitres, numberOfArbitersToAdd);
            ChooseActiveArbiters(allNodes, numberOfArbitersToAdd);
        }

        /// <summary>
        /// A server counts as up only when it is not obsolete and its status is Up.
        /// </summary>
        private static bool ServerNodeIsUp(ServerNode mirageServer)
        {
            return !mirageServer.Obsolete && mirageServer.Up == ServerNodeStatus.Up;
        }

        /// <summary>
        /// Walks the nodes in list order. The first arbiters that are running on an up server are
        /// activated until the target is reached. Once the target is reached, every later arbiter
        /// is deactivated, and any arbiter on a down server is deactivated at any time. A
        /// non-running arbiter on an up server before the target is reached keeps its current
        /// IsActive.
        /// </summary>
        private void ChooseActiveArbiters(IEnumerable<MongoServerNode> allNodes, int numberOfArbitersToAdd)
        {
            int activatedArbitersCounter = 0;
            foreach (var node in allNodes)
            {
                if (IsArbiter(node))
                {
                    if (activatedArbitersCounter < numberOfArbitersToAdd
                        && node.MongoServiceStatus == ServiceControllerStatus.Running
                        && ServerNodeIsUp(node.Server))
                    {
                        node.IsActive = true;
                        node.InactiveCause = MongoInactiveCause.Default;
                        activatedArbitersCounter++;
                        logger.TraceFormat("Activated arbiter: {0}", node.HostName);
                    }
                    else if (activatedArbitersCounter == numberOfArbitersToAdd || !ServerNodeIsUp(node.Server))
                    {
                        node.IsActive = false;
                    }
                }
            }
        }

        /// <summary>
        /// Works on the remote host through the host-aware service manager overloads. A disabled
        /// service is only re-enabled and started when tryToStartIfDisabled is set. A failed turtle
        /// check returns the current status without starting anything. The final status is read
        /// again after the start attempt.
        /// </summary>
        private ServiceControllerStatus EnsureServiceIsRunning(MongoServerNode node, bool tryToStartIfDisabled = false)
        {
            try
            {
                if (mongoServiceManager.IsDisabled(node.HostName, node.ServiceName))
                {
                    logger.InfoFormat("Mongo service {0} is disabled on host: {1}, try to start service anyway: {2}", node.ServiceName, node.HostName, tryToStartIfDisabled);

                    if (tryToStartIfDisabled)
                    {
                        ChangeMongoServiceStartMode(node);
                    }
                    else
                    {
                        return ServiceControllerStatus.Stopped;
                    }
                }

                var status = mongoServiceManager.GetServiceStatus(node.HostName, node.ServiceName);

                if (!VerfiyTurtle(node))
                {
                    return status;
                }

                // A stopped service with a non-empty mongod.lock is treated as a crash. The node
                // is reloaded by Id in case crash handling deactivated it, and it is then left
                // stopped.
                if (status != ServiceControllerStatus.Running)
                {
                    if (ReportUncleanShutdown(node))
                    {
                        var crashedNodeId = node.Id;
                        node = GetAllNodes().FirstOrDefault(n => n.Id == crashedNodeId) ?? node;
                        logger.TraceFormat("Crash detected for mongo node refershing node, is node active: {0}", node.IsActive);

                        if (!node.IsActive)
                        {
                            return mongoServiceManager.GetServiceStatus(node.HostName, node.ServiceName);
                        }
                    }

                    logger.InfoFormat("Mongo service in node:{0} is not running state:{1} trying to restart service if not disabled", node.ToString(), status.ToString());
                    mongoServiceManager.StartService(node.HostName, node.ServiceName);
                }

                // Waits until mongod answers or the timeout ends; a timeout throws, is caught
                // below and logged, and the status is still returned.
                VerifyMongoServiceIsUp(node);
            }
            catch (InstanceNotFoundException)
            {
                throw;
            }
            catch (Exception ex)
            {
                logger.Info(string.Format("Trying to recover dead mongo on {0}, port: {1}, service: {2}", node.HostName, node.Port, node.ServiceName), ex);
            }

            return mongoServiceManager.GetServiceStatus(node.HostName, node.ServiceName);
        }

        /// <summary>
        /// Records a crash metric and returns true only when the lock file is non-empty (or could
        /// not be read) and a metric manager exists. Without a metric manager, crashes are not
        /// reported and the caller does not reload the node.
        /// </summary>
        private bool ReportUncleanShutdown(MongoServerNode node)
        {
            if (!VerfiyMongodLockEmpty(node) && metricManager != null)
            {
                new CrashMetric(metricManager).TakeSample(null);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Polls VerifyMongoIsListening every iterationTimeout ms until the total timeout is used
        /// up. With the defaults, 1,200,000 ms / 10,000 ms gives at most 120 checks over 20
        /// minutes. A configured timeout of 0 or less throws at once.
        /// </summary>
        public void VerifyMongoServiceIsUp(MongoServerNode node)
        {
            long timeout = ConfigEnvironment.GetConfigNumericLong("mongoServiceCheckAliveCheckInterval", (long)TimeSpan.FromMinutes(20).TotalMilliseconds);
            int iterationTimeout = ConfigEnvironment.GetConfigNumericInt("mongoServiceCheckAliveLoopInterval", (int)TimeSpan.FromSeconds(10).TotalMilliseconds);

            while (timeout > 0)
            {
                if (mongoReplsetOperations.VerifyMongoIsListening(node))
                {
                    return;
                }

                Thread.Sleep(iterationTimeout);
                timeout -= iterationTimeout;
            }

            throw new ApplicationException("Mongo service is not responding ... Timeout reached");
        }

        /// <summary>
        /// Stops the service on the node's host. Disabling changes the start mode by service name
        /// alone, and disable=false only stops it. Errors are logged, not thrown.
        /// </summary>
        private void StopAndDisableMongoServiceIfStarted(MongoServerNode node, bool disable = true)
        {
            try
            {
                mongoServiceManager.StopService(node.HostName, node.ServiceName);

                if (disable)
                {
                    mongoServiceManager.ChangeStartMode(node.ServiceName, StartModeDisabled);
                }
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("Failed to stop mongo node: {0}", ex);
            }
        }

        /// <summary>
        /// Reads or creates the replica set config through this node, then connects with a forced
        /// replica-set connection string. It adds active nodes that are missing, including arbiters
        /// as arbiters, and removes inactive ones that are members. Active members and inactive
        /// non-members are left as they are. ClearReplicaset then receives the member array read
        /// before these changes.
        /// </summary>
        private void InitializeReplicaset(MongoServerNode mongoServerNode, IList<MongoServerNode> nodes)
        {
            BsonArray membersConfigArray = mongoReplsetOperations.GetOrCreateReplicaset(mongoServerNode, nodes);
            // This local MongoDatabase named db hides the storage field with the same name for the
            // rest of the method.
            MongoDatabase db = mongoReplsetOperations.GetLocalMongoDatabase(CreateScrambledMongoConnectionString(nodes, true));

            foreach (var dbNode in nodes)
            {
                var memberExists = mongoReplsetOperations.CheckIfInReplset(dbNode, membersConfigArray);

                if (dbNode.IsActive && !memberExists)
                {
                    mongoReplsetOperations.AddNodeToReplset(db, dbNode, IsArbiter(dbNode));
                }
                else if (!dbNode.IsActive)
                {
                    if (memberExists)
                    {
                        mongoReplsetOperations.RemoveNodeFromReplset(db, dbNode);
                    }
                }
            }

            mongoReplsetOperations.ClearReplicaset(db, membersConfigArray, nodes);
        }

        /// <summary>
        /// Up to five attempts 3 s apart. The first successful start ends the loop; when
        /// verifyMongoResponse is set, the result is then the single listening check, with no
        /// further retries. With forceRestart, every attempt stops the service again.
        /// </summary>
        protected bool StartMongoServiceWithRetry(MongoServerNode node, bool forceRestart = false, bool verifyMongoResponse = false)
        {
            for (int i = 0; i < 5; i++)
            {
                if (StartMongoService(node, forceRestart))
                {
                    return !verifyMongoResponse || mongoReplsetOperations.VerifyMongoIsListening(node);
                }

                Thread.Sleep(3000);
            }

            return false;
        }

        /// <summary>
        /// Uses the service manager overloads that take only a service name, so it acts on the
        /// local machine. Any exception, including the timeout from VerifyMongoServiceIsUp, makes
        /// it return false so the caller retries.
        /// </summary>
        private bool StartMongoService(MongoServerNode node, bool forceRestart)
        {
            try
            {
                ChangeMongoServiceStartMode(node);

                if (forceRestart)
                {
                    try
                    {
                        logger.InfoFormat("Stopping Mongo service to refresh configuration on server {0}", node.HostName);
                        mongoServiceManager.StopService(node.ServiceName);
                        logger.InfoFormat("Stopping Mongo on server {0} succeeded", node.HostName);
                    }
                    catch (Exception stopex)
                    {
                        logger.ErrorFormat("Stopping Mongo on server {0} failed: {1}", node.HostName, stopex);
                    }

                    // The 3 s pause after stopping gives the service time to release its files
                    // before the status check and restart.
                    Thread.Sleep(3000);
                }

                var startStatus = mongoServiceManager.GetServiceStatus(node.ServiceName);
                logger.TraceFormat("Mongo node status: {0}", startStatus);

                if (VerfiyTurtle(node))
                {
                    if (startStatus != ServiceControllerStatus.Running)
                    {
                        if (ReportUncleanShutdown(node))
                        {
                            // After a crash the local data node row is reloaded. If crash handling
                            // marked it inactive, the service is left stopped and false is
                            // returned.
                            node = GetLocalMongoServerNodeFromDb();
                            logger.TraceFormat("Crash detected for mongo node refershing node, is node active: {0}", node.IsActive);

                            if (!node.IsActive)
                            {
                                return false;
                            }
                        }

                        mongoServiceManager.StartService(node.ServiceName);
                        logger.TraceFormat("Mongo node status after start: {0}, sleeping for {1} seconds", mongoServiceManager.GetServiceStatus(node.ServiceName), 5);
                        // The 5 s sleep comes before VerifyMongoServiceIsUp starts polling the
                        // port.
                        Thread.Sleep(5000);
                    }

                    VerifyMongoServiceIsUp(node);
                }
                else
                {
                    logger.ErrorFormat("Turtle file not found for node {0}, id: {1}", node.HostName, node.Id);
                }

                return true;
            }
            catch (Exception ex)
            {
                logger.Error("Error starting mongo server", ex);
            }

            return false;
        }

        /// <summary>
        /// Sets the start mode from mongoServiceStartMode (default Manual). This also clears a
        /// Disabled mode set by StopAndDisableMongoServiceIfStarted.
        /// </summary>
        private void ChangeMongoServiceStartMode(MongoServerNode node)
        {
            var startMode = ConfigEnvironment.GetConfigString("mongoServiceStartMode", "Manual");

            if (mongoServiceManager.ChangeStartMode(node.ServiceName, startMode))
            {
                logger.TraceFormat("Changed Mongo start mode to {0}", startMode);
            }
        }

        /// <summary>
        /// An empty data directory passes, since a fresh mongod creates WiredTiger.turtle on first
        /// start. A non-empty directory must already contain it, and any error, such as a missing
        /// directory, fails the check.
        /// </summary>
        protected virtual bool VerfiyTurtle(MongoServerNode node)
        {
            string turtlePath = Path.Combine(node.VolumePath, WiredtigerTurtle);

            try
            {
                if (Directory.EnumerateFiles(node.VolumePath).Any())
                {
                    return File.Exists(turtlePath);
                }

                return true;
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("Faild verifiying mongo turtle file on {0}, ex: {1}", turtlePath, ex);
                return false;
            }
        }

        /// <summary>
        /// Returns true when the directory is empty or the lock file is absent. Returns false when
        /// reading fails; ReportUncleanShutdown therefore treats that like a non-empty lock.
        /// </summary>
        protected virtual bool VerfiyMongodLockEmpty(MongoServerNode node)
        {
            // mongod keeps its process ID in mongod.lock while running and leaves the file empty
            // after a clean shutdown, so a non-empty lock on a stopped service marks an unclean
            // exit.
            string mongoLockPath = Path.Combine(node.VolumePath, mongodLock);
            try
            {
                if (Directory.EnumerateFiles(node.VolumePath).Any() && File.Exists(mongoLockPath))
                {
                    return new FileInfo(mongoLockPath).Length == 0;
                }

                return true;
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("Faild verifiying mongo lock is not empty on {0}, ex: {1}", mongoLockPath, ex);
                return false;
            }
        }

        /// <summary>
        /// An existing directory is deleted with all its contents and recreated, so the result is
        /// always an empty directory; true means it now exists and is empty.
        /// </summary>
        public bool CreateMongoDataDirectoryIfRequired(string mongoVolume)
        {
            try
            {
                if (Directory.Exists(mongoVolume))
                {
                    Directory.Delete(mongoVolume, true);
                }

                Directory.CreateDirectory(mongoVolume);
                return true;
            }
            catch (Exception ex)
            {
                logger.Error("Failed to create Mongo Data directory", ex);
                return false;
            }
        }

        /// <summary>
        /// Reads the node list from the database and builds a forced replica-set, authenticated
        /// connection string for the size query.
        /// </summary>
        public long GetReplicaNodeSize()
        {
            return mongoReplsetOperations.GetReplicaNodeSize(this.CreateScrambledMongoConnectionString(true, true));
        }

        /// <summary>
        /// Each round stops, without disabling, every service that is not Stopped, and counts them.
        /// True is returned only when a whole round finds nothing to stop. So if services were
        /// running, success needs at least a second round; with RetryMax 3, services still running
        /// in the third round give false.
        /// </summary>
        public bool TryToStopMongoServices(IList<MongoServerNode> nodes)
        {
            const int RetryMax = 3;
            for (int retryCounter = 0; retryCounter < RetryMax; retryCounter++)
            {
                try
                {
                    var count = 0;
                    foreach (var node in nodes)
                    {
                        var status = mongoServiceManager.GetServiceStatus(node.HostName, node.ServiceName);
                        if (status != ServiceControllerStatus.Stopped)
                        {
                            count++;
                            StopAndDisableMongoServiceIfStarted(node, false);
                        }
                    }

                    if (count == 0)
                    {
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    logger.Error("Failed stopping service", ex);
                }

                Thread.Sleep(1000);
            }

            return false;
        }

        public bool IsReplicaHealthy(IList<MongoServerNode> nodes)
        {
            try
            {
                BsonDocument status = mongoReplsetOperations.GetReplicaStatus(nodes);

                if (status["ok"].ToInt32() == 1)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                logger.Info("Unable to query replica set status.", ex);
            }

            return false;
        }

        /// <summary>
        /// Starts this node standalone on the temporary port 40001, using the maintenance config
        /// without replication or auth, so its replica config can be edited directly. It then
        /// restores the normal config and port. Credentials are loaded first because the rename
        /// operation may need them.
        /// </summary>
        public string RenameMongoNode(MongoServerNode node, string newHostNameWithPort, string oldHostNameWithPort)
        {
            if (!VerifyUserAndPasswordAreSet())
            {
                this.TryGetCredentialsDirectly();
            }

            // The maintenance config is written to the normal config path, so
            // RevertToPreviousMongoState must run afterwards to restore the regular port and
            // sections.
            CreateMaintenanceConfigFile(configPath, logPath, node.VolumePath, 40001.ToString(), GetMongoSecurityFilePath());

            //create temp node
            MongoServerNode tempNode = MongoServerNode.Copy(node, newPort: 40001);
            // forceRestart makes the running service pick up the temporary port config.
            StartMongoService(tempNode, true);

            //send rename operation to mongo
            string scrambledConnectionString = mongoReplsetOperations.RenameMongoNode(tempNode, newHostNameWithPort, oldHostNameWithPort);

            //restart with regular config file
            this.RevertToPreviousMongoState(node, configPath, logPath);

            return scrambledConnectionString;
        }

        /// <summary>
        /// Loads the node list itself so that callers without a list can build a connection string.
        /// </summary>
        private string CreateScrambledMongoConnectionString(bool forceReplica, bool authenticate)
        {
            var nodes = db.RunQuery(s => managementStorageOperations.GetMongoServerNodes(s));
            return CreateScrambledMongoConnectionString(nodes, forceReplica, authenticate);
        }

        /// <summary>
        /// True when at least one other non-arbiter node is active in the replica, meaning the node
        /// can be disabled without leaving no data node.
        /// </summary>
        public bool AtLeastOneMongoRemainsActiveAfterDisablingMongoNode(MongoServerNode node)
        {
            var mongoNodes = db.RunQuery(session => managementStorageOperations.GetMongoServerNodes(session));
            return mongoNodes.Count(x => x.Id != node.Id && x.IsActiveInReplica() && !IsArbiter(x)) >= 1;
        }
    }
}
