/*
 * Starts and stops the management service. LoadServer reads common configuration from the database
 * and builds the shared environments. It then starts the work queue, the message queue, the
 * periodic tasks and statistics, and finally publishes four API servers. InternalStop unpublishes
 * those APIs, drains the work queue and stops the message queue. Nearly every step after
 * InitEnvironments reads serverCommonEnvironment, so that call has to come first. Started periodic
 * tasks are collected in the inherited recursiveTasks list. A startup exception unregisters this
 * server if the database environment already exists, then goes to the unexpected-exception
 * handler. Main runs the same object interactively until Q is pressed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Threading;
using NHibernate;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Events;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.PerformanceCounters;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.Stat;
using Ralsalia.Common.Time;
using Ralsalia.Management.Explorer;
using Ralsalia.Net;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.BackRunner;
using Ralsalia.Server.Common.ConfigEnvironments;
using Ralsalia.Server.Common.DownCleanup;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem.BatchingUnit;
using Ralsalia.Server.Common.Management.Server;
using Ralsalia.Server.Common.Management.Server.Server;
using Ralsalia.Server.Common.Management.Server.Services;
using Ralsalia.Server.Common.MessageQueue;
using Ralsalia.Server.Common.MongoServices;
using Ralsalia.Server.Common.PerformanceCounters;
using Ralsalia.Server.Common.ServiceLoader;
using Ralsalia.Server.Common.StatisticsInfrastructure;
using Management.RvmServer;

namespace Ralsalia.Management.Server
{
    public class ManagementLoader : CommonServerLoader
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof (ManagementLoader));
        /// <summary>
        /// Plain objects used only as identity tokens. The same instance is passed to PublishServer
        /// in LoadServer and to UnpublishServer in InternalStop.
        /// </summary>
        private readonly object adminPublisher = new object();
        private readonly object explorerPublisher = new object();
        private readonly object rvmPublisher = new object();
        private readonly object rvmPublicPublisher = new object();
        /// <summary>
        /// Assigned in InitEnvironments and then shared with the mongo configurer, the common
        /// environment, the environment provider and the recovery task. It is null until
        /// InitEnvironments runs.
        /// </summary>
        private IMongoMetricManager mongoMetricManager;

        /// <summary>
        /// Passes a null service base. Main uses this constructor for interactive runs.
        /// </summary>
        public ManagementLoader() : this(null)
        {
        }

        public ManagementLoader(ServiceBase serviceBase) : base(serviceBase)
        {
        }

        /// <summary>
        /// Interactive entry point. It calls Start, reads keys until 'q' or 'Q' is pressed (ReadKey
        /// echoes each key), and then calls Stop.
        /// </summary>
        private static void Main(string[] args)
        {
            var svc = new ManagementLoader();
            svc.Start();
            Console.WriteLine("Management Server is in interactive mode");
            Console.WriteLine("Press 'Q' to terminate service");
            ConsoleKeyInfo x;
            do
            {
                x = Console.ReadKey();
            } while (char.ToLower(x.KeyChar) != 'q');
            svc.Stop();
        }

        private void ReportServerLoaded()
        {
            EventLogger.ReportAndLogEvent(EventSeverity.Info, ServerEventMajorCode.MANAGEMENT_SERVER_LOADED,
                                          ServerEventMinorCode.NONE);
        }

        public override void Start()
        {
            base.Start();
            // Version compatibility is scheduled only after base.Start has returned without
            // throwing.
            ScheduleVersionCompatibility();
        }

        protected override void LoadServer()
        {
            // The provider is installed as the global config source before anything reads
            // configuration. Its common values are filled by LoadCommonConfigFromDatabase below,
            // so config-dependent steps come after that call.
            var configProvider = new DatabaseBasedConfigProvider();
            ConfigEnvironment.SetProvider(configProvider);
            // The pool is shared by the local file system here and by the global native and NAS
            // file systems created in InitEnvironments.
            threadPool = IoThreadPool.CreateThreadPool();
            IFileSystem localFileSystem = new NativeFileSystem(threadPool);
            loggingEnvironment = new LoggingEnvironment(EventSource.Management, "MgmtServerEventLogger");
            try
            {
                databaseEnvironment = new DatabaseOnlyEnvironment(loggingEnvironment);
                logger.Debug("Loading common configuration from database");
                configProvider.LoadCommonConfigFromDatabase(databaseEnvironment);
                // Runs after the database config load, so the log level reflects the loaded
                // values.
                ResetLogLevel();
                // Creates serverCommonEnvironment and the global environment providers. Every
                // following step depends on them.
                InitEnvironments(databaseEnvironment, localFileSystem, configProvider);
                ReportServerLoaded();

                logger.DebugFormat("Starting work queue handler");
                // Batch-updates task status for this server id before the work queue scheduler is
                // started.
                ResetRuntimeStatus();
                InitWorkQueueScheduler();
                CreateBackgroundTasksIfNeeded();
                StartMessageQueue();
                // Runs before InitializeRecursiveTasks, so the mongo password and security key
                // exist before the mongo recovery task starts.
                PrepareForMongoAuthentication();
                InitializeRecursiveTasks();
                InitStatisticsFramework();

                logger.DebugFormat("Starting network server");
                // The APIs are published only after the queues and background tasks are running.
                // Each API is keyed by its own token object.
                LicensedAdminApi.PublishServer(adminPublisher);
                ExplorerApi.PublishServer(explorerPublisher);
                RvmApi.PublishServer(rvmPublisher);
                RvmPublicApi.PublishServer(rvmPublicPublisher);

                PerformanceCountersCreator.SubscribePerformanceCounter(PerformanceCountersCategoryType.Management);
                // The default is 600000 ms, which is ten minutes. The value is narrowed with an
                // int cast below; in the default unchecked context, values above int.MaxValue
                // wrap.
                long logStatsInterval = ConfigEnvironment.GetConfigNumericLong("logStatsInterval", 600000L);
                StatManager<CounterNames>.Instance.EnableTimeSampling = true;
                StatManager<CounterNames>.Instance.ScheduleLog(LogFactory.GetStatLogger(), (int) logStatsInterval);

                // Queued to a worker thread, so loading does not wait for the refresh broadcast to
                // finish.
                ThreadUtils.QueueWorkItem(RefreshServers);
                // Runs synchronously. A failed connection is only logged and never stops loading.
                VcHostHealthCheck();
                ListAssemblies();
                logger.InfoFormat("The EvteTo Management Server service is ready");
            }
            catch (Exception ex)
            {
                // A non-null databaseEnvironment means the failure happened after the database
                // connection object was built. Only then can the server registration be undone.
                if (databaseEnvironment != null)
                {
                    IFileSystem commonAppDataFs = StaticUtils.GetCommonAppDataFs(localFileSystem,
                                                                                 "Ralsalia Mirage\\Mirage Management Server");
                    // Wrapped so that an unregistration failure does not prevent the original
                    // exception from reaching the handler below.
                    IgnoreExceptions(() =>
                        {
                            ManagementServerRegistrator.UnregisterManagementServerAtInstallation(databaseEnvironment,
                                                                                                 commonAppDataFs);
                        });
                }
                // The exception is reported with isTerminating set to true.
                UnexpectedExceptionHandler(typeof (ManagementLoader), new UnhandledExceptionEventArgs(ex, true));
            }
        }

        // This function is an update only access to db for creating the password.
        // If this function is called before the mongo db server in the environment has started
        // mongo will prohibit access to it's collections since there is not user/password authentication
        // in the system.
        private void PrepareForMongoAuthentication()
        {
            // Set when either the password or the key is newly created. Other servers are told to
            // refresh only in that case.
            bool shouldBroadcast = false;
            // Both values are read and, if missing, written inside one update callback.
            serverCommonEnvironment.Storage.RunUpdate(s =>
                {
                    ConfigEntity passwordEntity = null;
                    try
                    {
                        // A failed lookup is swallowed and treated the same as a missing value,
                        // which leads to a new password being generated.
                        passwordEntity = serverCommonEnvironment.CommonStorageOperations.GetServerConfigParam(s,
                                                                                                              "mongoUserPassword");
                    }
                    catch
                    {
                    }
                    if (null == passwordEntity || string.IsNullOrEmpty(passwordEntity.Value))
                    {
                        // 32 random bytes encode to a 44-character Base64 string (11
                        // four-character groups, ending with one '=' pad).
                        var serviceProvider = new RNGCryptoServiceProvider();
                        var randomData = new byte[32];
                        serviceProvider.GetBytes(randomData);
                        string randomPassword = Convert.ToBase64String(randomData);
                        // The default is true, so when the setting is absent the random value is
                        // kept. Only an explicit false replaces it with a fixed literal.
                        if (!ConfigEnvironment.GetConfigBool("isProductionSystem", true))
                        {
                            randomPassword = "password";
                        }
                        // The password is stored scrambled, never as the raw generated string.
                        string scrablePassword = serverCommonEnvironment.Scrambler.Scramble(randomPassword);
                        logger.DebugFormat("Creating new password for mongo security user.");
                        serverCommonEnvironment.CommonStorageOperations.SetConfigParam(s, "mongoUserPassword",
                                                                                       scrablePassword);
                        shouldBroadcast = true;
                    }
                    try
                    {
                        passwordEntity = serverCommonEnvironment.CommonStorageOperations.GetServerConfigParam(s,
                                                                                                              "mongoSecurityKey");
                    }
                    catch
                    {
                    }
                    string scurityKey = null;
                    if (null == passwordEntity || string.IsNullOrEmpty(passwordEntity.Value))
                    {
                        // A new key is derived from the signature of a freshly generated GUID
                        // string.
                        scurityKey = new SignatureCalc().CalculateSignature(Guid.NewGuid().ToString()).ToString();
                        if (!ConfigEnvironment.GetConfigBool("isProductionSystem", true))
                        {
                            scurityKey = "aabbccddee";
                        }
                        logger.DebugFormat("Created new security key for mongo.");
                        serverCommonEnvironment.CommonStorageOperations.SetConfigParam(s, "mongoSecurityKey",
                                                                                       scurityKey);
                        shouldBroadcast = true;
                    }
                    else
                    {
                        // An existing key is reused, so the local file written below matches the
                        // value stored in the database.
                        scurityKey = passwordEntity.Value;
                    }
                    try
                    {
                        logger.TraceFormat("Storing mongo security key localy.");
                        // Written on every load, whether the key is new or existing. A write
                        // failure is logged and does not abort the update.
                        File.WriteAllText(Path.Combine(MongoDbUtils.GetInstallDirectory(), "securityFile.txt"), scurityKey);
                    }
                    catch (Exception ex)
                    {
                        logger.ErrorFormat("Failed to create security file: {0}", ex);
                    }
                });
            // The broadcast is sent only after the update callback has completed.
            if (shouldBroadcast)
            {
                (ManagementEnvironment.CreateServerRefresher()).BroadcastRefreshMessage();
            }
        }

        /// <summary>
        ///   This function invokes all the needed recursive tasks after the service has started.
        /// </summary>
        private void InitializeRecursiveTasks()
        {
            // Each task is started, or queued for initialization, and added to recursiveTasks.
            // Three of them can be switched off through configuration flags.
            InitJanitorThread();
            InitDiskSpaceReporter();
            InitPeriodicVolumeCompatibilityCheck();
            InitAlarmsFramework();
            InitActiveDirectoryCaching();
            InitDbPruning();
            InitGatewayStatisticAgent();
            InitDashboardAgent();
            InitStatisticsAgent();
            InitMongoServiceRecoveryTask();
        }
        
        private void ConditionallyEnableTask(Action enableTask, string disableTaskConfiguration)
        {
            // The flag defaults to false, so a task runs unless its disable setting is explicitly
            // true.
            bool isTaskDisabled = ConfigEnvironment.GetConfigBool(disableTaskConfiguration, false);
            if (!isTaskDisabled)
            {
                enableTask();
            }
        }

        private void InitMongoServiceRecoveryTask()
        {
            ConditionallyEnableTask(() =>
                {
                    // Depends on mongoMetricManager, which was assigned in InitEnvironments.
                    var mongoServiceRecoveryTask = new MongoServiceRecoveryTask(serverCommonEnvironment, mongoMetricManager);
                    mongoServiceRecoveryTask.Start();
                    recursiveTasks.Add(mongoServiceRecoveryTask);
                }, "disableMongoServiceRecoveryTask");
        }
        
        private void InitStatisticsAgent()
        {
            var statisticsAgent = new ManagementStatisticsAgent(serverCommonEnvironment);
            // Initialize runs on a worker thread, so the agent is added to recursiveTasks before
            // its initialization has finished.
            ThreadUtils.QueueWorkItem(statisticsAgent.Initialize);
            recursiveTasks.Add(statisticsAgent);
        }

        private void InitDashboardAgent()
        {
            // The dashboard agent is obtained from the environment provider instead of being
            // constructed here.
            IRecursiveTask dashboardAgent = ManagementEnvironment.GetDashboardAgent();
            dashboardAgent.Start();
            recursiveTasks.Add(dashboardAgent);
        }

        private void InitActiveDirectoryCaching()
        {
            ConditionallyEnableTask(() =>
                {
                    // Obtained through GetInstance rather than constructed with new.
                    IRecursiveTask acstTask = ActiveDirectoryCachingThread.GetInstance(serverCommonEnvironment);
                    acstTask.Start();
                    recursiveTasks.Add(acstTask);
                }, "disableActiveDirectoryCaching");
        }

        private void InitGatewayStatisticAgent()
        {
            ConditionallyEnableTask(() =>
                {
                    IRecursiveTask gatewayStatisticsAgent = new GatewayStatisticsAgent(serverCommonEnvironment);
                    gatewayStatisticsAgent.Start();
                    recursiveTasks.Add(gatewayStatisticsAgent);
                }, "disableGatewayStatisticAgent");
        }

        /// <summary>
        ///   This function checks whether the VC host, username and password configured in the systemConfig
        ///   can access and login successfully.
        /// </summary>
        private void VcHostHealthCheck()
        {
            // All three settings default to empty. An empty password is still tried, but a missing
            // host or user skips the check.
            string host = ConfigEnvironment.GetConfigString("vcHost", string.Empty);
            string user = ConfigEnvironment.GetConfigString("vcUser", string.Empty);
            string pass = ConfigEnvironment.GetConfigString("vcPassword", string.Empty);

            // if VC host or username was not been configured
            if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(user))
            {
                logger.DebugFormat("VC was not configured");
                return;
            }

            logger.InfoFormat("Checking connection to VC/ESX {0}", host);

            VimServiceWrapper vsw = null;
            try
            {
                // Constructing the wrapper is the connection test itself. It is disposed at once
                // in the finally block, and failures are logged at debug level only.
                vsw = new VimServiceWrapper(host, user, pass);
            }
            catch (Exception ex)
            {
                logger.Debug("Unable to connect to VC/ESX " + host + ": " + ex.Message, ex);
            }
            finally
            {
                if (vsw != null) vsw.Dispose();
            }
        }

        private void RefreshServers()
        {
            // Configuration is refreshed locally first, then a refresh message is sent to each
            // listed server.
            serverCommonEnvironment.CentralizedConfigRefreshNotifier.OnConfigurationRefresh();

            // broadcast refresh messages to the other servers
            this.Storage.RunUpdate(session =>
                {
                    IList<ServerNode> activeServers = CommonStorageOperations.GetServerList(session);

                    foreach (ServerNode node in activeServers)
                    {
                        logger.DebugFormat("Sending message to server {0} to refresh config", node);
                        // Enqueues one RefreshServer message per server node, addressed by node ID
                        // with no payload.
                        ManagementEnvironment.CreateMessageEnqueuer().EnqueueMessage(
                            MessageType.RefreshServer, node.ID, null);
                    }
                });
        }

        private void InitEnvironments(IDatabaseEnvironment dbEnvironment, IFileSystem localFileSystem, IConfigEnvironmentProvider configProvider)
        {
            // Uses the same common application-data folder that the startup catch block passes to
            // unregistration.
            IFileSystem commonAppDataFs = StaticUtils.GetCommonAppDataFs(localFileSystem, "Ralsalia Mirage\\Mirage Management Server");

            // The registered id identifies this server for the node lookup, the metric manager and
            // the common environment.
            int serverId = ManagementServerRegistrator.GetRegisterdServerId(dbEnvironment, commonAppDataFs);

            var materOperations = new MongoReplsetOperations(MongoDbUtils.GetInstallDirectory());
            // Created before the configurer and the common environment because both of them take
            // it.
            mongoMetricManager = CreateMongoMetricManager(dbEnvironment, serverId);

            ServerNode thisServer = dbEnvironment.Storage.RunQuery<ServerNode>(session =>
                    dbEnvironment.CommonStorageOperations.GetServerNodeById(session, serverId));

            IMongoConfigurer mongoConfigurer = new MongoConfigurerFactory().CreateMongoConfigurer(dbEnvironment, new ManagementServiceManager(),
                    MongoDbUtils.GetInstallDirectory(), materOperations, mongoMetricManager);
            // This server's node is loaded first so the configurer can add it to the mongo setup
            // when required.
            mongoConfigurer.AddLocalNodeToDbIfRequired(thisServer);

            logger.Debug("Building SIS2 technology configuration from database");
            // Prepared before the common environment is constructed.
            MongoDbUtils.PrepareSis2Connection(dbEnvironment, configProvider);

            serverCommonEnvironment = new ManagementServiceCommonEnvironment(dbEnvironment, localFileSystem, new DefaultNetEnvironment(),
                    serverId, mongoMetricManager);

            // The global providers are set only after serverCommonEnvironment exists, because each
            // of them wraps it.
            ManagementEnvironment.SetProvider(new ManagementEnvironmentProvider(serverCommonEnvironment, mongoMetricManager));
            ManagementEnvironment.InitGlobalFileSystems(new NativeFileSystem(threadPool), new NasFileSystem(threadPool));
            ManagementEnvironment.SetUnhandleExceptionHanlder(this.UnexpectedExceptionHandler);
            ExplorerEnvironment.SetProvider(new RealExplorerEnvironmentProvider(serverCommonEnvironment));
            RvmEnvironment.SetProvider(new RealRvmEnvironmentProvider(serverCommonEnvironment));
        }

        private void InitJanitorThread()
        {
            long expirationInterval = ConfigEnvironment.GetConfigNumericLong(
                "serverStatsRefreshInterval", 60000L);
            IJanitorOperations jop = new ManagementJanitorOperations(serverCommonEnvironment,
                serverCommonEnvironment.VolumeMounter,
                ManagementEnvironment.GetVolumeTableSerializer());
            // The stale timeout is three refresh intervals. With the default 60000 ms, that is
            // 180000 ms, or three minutes.
            var staleTimeout = TimeSpan.FromMilliseconds(expirationInterval*3);

            var janitor = new Janitor(serverCommonEnvironment.Scheduler, jop,
                                      staleTimeout,
                                      ManagementEnvironment.CreateServiceManager());
            janitor.Start();

            recursiveTasks.Add(janitor);
        }

        private void InitDbPruning()
        {
            var pruner = new Pruner(serverCommonEnvironment);
            pruner.Start();
            recursiveTasks.Add(pruner);
        }

        private void InitDiskSpaceReporter()
        {
            var diskSpaceReporter = new DiskSpaceReporter(serverCommonEnvironment);
            diskSpaceReporter.Start();
            recursiveTasks.Add(diskSpaceReporter);
        }

        private void InitPeriodicVolumeCompatibilityCheck()
        {
            var volumeVersionsCompatibilityValidator = new PeriodicVolumeCompatibilityCheck(serverCommonEnvironment);
            volumeVersionsCompatibilityValidator.Start();
            recursiveTasks.Add(volumeVersionsCompatibilityValidator);
        }

        private void InitAlarmsFramework()
        {
            var alarmsFramework = new AlarmsFrameworkThread(serverCommonEnvironment);
            alarmsFramework.Start();
            recursiveTasks.Add(alarmsFramework);
        }

        private static void InitWorkQueueScheduler()
        {
            // By default the scheduler waits 60000 ms before it starts processing.
            int delayBeforeStart = ConfigEnvironment.GetConfigNumericInt("workQueueStartDelay", 60000);
            ManagementEnvironment.GetWorkQueueScheduler().Start(delayBeforeStart);
        }

        private void InitStatisticsFramework()
        {
            IRecursiveTask statisticsIgnition = new StatisticsIgnition(serverCommonEnvironment, true);
            statisticsIgnition.Start();
            recursiveTasks.Add(statisticsIgnition);
        }

        private void CreateBackgroundTasksIfNeeded()
        {
            // Each of the three background task types is created only when no entry of that type
            // exists. This keeps restarts from adding duplicates.
            IList<WorkQueueEntity> eternalCleanerTasks = Storage.RunQuery<IList<WorkQueueEntity>>
                (session => CommonStorageOperations.GetTasks(session, new List<short>
                    {(short) Ralsalia.Common.SerializedObjects.WorkTasks.EternalCleanerTask}));
            if (eternalCleanerTasks.Count == 0)
            {
                logger.Trace("No EternalCleaner task exists. Creating new.");
                ManagementEnvironment.CreateTaskCreator().CreateEternalCleaner();
            }

            IList<WorkQueueEntity> bkgSisIntegrityTasks = Storage.RunQuery<IList<WorkQueueEntity>>
                (session => CommonStorageOperations.GetTasks(session, new List<short>
                    {(short) Ralsalia.Common.SerializedObjects.WorkTasks.SisIntegrityBackgroundTask}));
            if (bkgSisIntegrityTasks.Count == 0)
            {
                logger.Trace("No SIS integrity task exists. Creating new.");
                ManagementEnvironment.CreateTaskCreator().CreateBackgroundSisIntegrity();
            }

            IList<WorkQueueEntity> dataIntegrityScanTasks = Storage.RunQuery<IList<WorkQueueEntity>>
                (session => CommonStorageOperations.GetTasks(session, new List<short>
                    {(short) Ralsalia.Common.SerializedObjects.WorkTasks.DataIntegrityScanTask}));
            if (dataIntegrityScanTasks.Count == 0)
            {
                logger.Trace("No Data Integrity Scan task exists. Creating new.");
                ManagementEnvironment.CreateTaskCreator().CreateDataIntegrityScanTask();
            }

            // Registered after the task checks, so later centralized config refreshes reach the
            // SIS integrity task configurator.
            serverCommonEnvironment.CentralizedConfigRefreshNotifier.RegisterHandler(
                new SisIntegrityBackgroundTaskConfigurator(Storage, CommonStorageOperations));
        }

        private void StartMessageQueue()
        {
            int serverId = this.serverCommonEnvironment.ServerId;
            // Runs before the worker is created and started.
            IgnoreIrrelevantMessages(serverId);

            logger.InfoFormat("Starting message queue handler");
            // The queue is polled every 30000 ms by default.
            int pollingInterval = ConfigEnvironment.GetConfigNumericInt(
                "messageQueuePollingInterval", 30000);
            queueWorker = new PeriodicMessageQueueWorker(
                new MessageDequeuer(serverCommonEnvironment, serverId), pollingInterval);
            // Wires the management message handlers into the worker. RestartServer is the callback
            // the actor uses. The worker is started only after this preparation.
            new ManagementMessageQueueWorker(
                new ManagementMessageActor(this.RestartServer)).PrepareWorker(queueWorker);

            queueWorker.Start();
        }

        private void ResetRuntimeStatus()
        {
            int serverId = this.serverCommonEnvironment.ServerId;
            // Updates the status of tasks for this server id in one batch call.
            this.Storage.RunUpdate(session =>
                this.CommonStorageOperations.BatchUpdateTasksStatus(session, serverId));
        }

        protected override void InternalStop()
        {
            // Interlocked.Increment makes sure only the first caller proceeds. Repeated or
            // concurrent calls log a message and return.
            if (Interlocked.Increment(ref stopInvocationCounter) > 1)
            {
                logger.InfoFormat("Stop has been called before, ignoring");
                return;
            }

            BePreparedNotToUseDirectInvocationsInIgnoreExceptions();

            logger.InfoFormat("Stopping management server...");

            // Each shutdown step is wrapped separately so that one failure does not skip the steps
            // after it.
            IgnoreExceptions(StopStatisticsFramework);

            IgnoreExceptions(() =>
                {
                    Storage.PrepareForShutdown();
                });
            IgnoreExceptions(() =>
                {
                    EventLogger.ReportAndLogEvent(EventSeverity.Info, ServerEventMajorCode.MANAGEMENT_SERVER_STOPPED, ServerEventMinorCode.NONE);
                });
            
            IgnoreExceptions(this.LogShutdownStats);
            logger.InfoFormat("Unpublishing management server...");
            // Unpublishes with the same token objects that were used to publish.
            IgnoreExceptions(() =>
                {
                    LicensedAdminApi.UnpublishServer(adminPublisher);
                });

            IgnoreExceptions(() =>
                {
                    ExplorerApi.UnpublishServer(explorerPublisher);
                });              
            
            IgnoreExceptions(()=>
                {
                    RvmApi.UnpublishServer(rvmPublisher);
                });

            IgnoreExceptions(() =>
            {
                RvmPublicApi.UnpublishServer(rvmPublicPublisher);
            });

            logger.DebugFormat("Stopping workQueue...");
            IgnoreExceptions(() =>
            {
                // Only requests the stop here. The shutdown signal and the stream closing below
                // run while the queue drains, and the code then waits for it at BlockUntilStopped.
                ManagementEnvironment.GetWorkQueueScheduler().Stop();
            });

            logger.DebugFormat("Signalling shutdown...");
            IgnoreExceptions(() =>
                {
                    serverCommonEnvironment.SignalShutdown();
                });

            logger.InfoFormat("Closing all opened web-access streams ...");
            IgnoreExceptions(() =>
                {
                    ManagementEnvironment.CreateExplorerTaskObserver().Shutdown();
                });

            logger.InfoFormat("Blocking until work queue is stopped...");
            IgnoreExceptions(() =>
                {
                    ManagementEnvironment.GetWorkQueueScheduler().BlockUntilStopped();
                });
            
            logger.InfoFormat("Stopping message queue...");

            IgnoreExceptions(() =>
                {
                    // The message queue is stopped last, after the work queue has stopped.
                    queueWorker.Stop();
                });

        }

        protected override string ServiceName
        {
            // The service name this loader reports to the base class.
            get { return "Management"; }
        }

        protected override ServerEventMajorCode ServiceGeneralErrorCode
        {
            // The event code the base class uses for general service errors.
            get { return ServerEventMajorCode.ManagementServerError; }
        }
    }
}
