using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Events;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Stat;
using Ralsalia.Net;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.ConfigEnvironments;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.DownCleanup;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem.BatchingUnit;
using Ralsalia.Server.Common.MessageQueue;
using Ralsalia.Server.Common.MongoServices;
using Ralsalia.Server.Common.PerformanceCounters;
using Ralsalia.Server.Common.ServiceLoader;
using Ralsalia.Server.Common.StatisticsInfrastructure;
using Ralsalia.Server.Common.Management.Server.Services;
using Ralsalia.Server.Common.Server;
using Ralsalia.Server.Server.MessageQueue;
using Ralsalia.Server.Server.Database;
using NHibernate;

namespace Ralsalia.Server.Server
{
    /// <summary>
    /// Hosts the server as a Windows service or, through Main, as a console process; startup and
    /// shutdown order are the main rules kept here.
    /// </summary>
    public class ServerLoader : CommonServerLoader
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ServerLoader));

        private string guidLocation;

        private ServerCore server;

        private IServerEnvironment serverEnvironment;

        // Used while cleaning up the database queues.
        private IJanitorOperations cleanerOperator;

        // Caches this server's node.
        private ServerNode myNode;

        // Used for timely restarting of the SIS2 Mongo Arbiter service.
        private MongoArbiterRecoveryTask mongoServiceRecoveryTask;

        // The store of mongo metrics.
        private IMongoMetricManager mongoMetricManager;

        /// <summary>
        ///     Usage help:
        ///     Server.exe   --   Or   --   Server.exe [custom guid settings file location]
        /// </summary>
        private static void Main(string[] args)
        {
            // Help is shown only when "/?" is the first argument; any other first argument is
            // taken as the guid settings file location.
            if (args.Length > 0 && args[0].Equals("/?"))
            {
                PrintHelp();
                return;
            }
            // Null here leaves the guid location to whatever the config provider does when no
            // value is given.
            var config = args.Length > 0 ? args[0] : null;

            var serverLoader = new ServerLoader { guidLocation = config };
            serverLoader.Start();            
            Console.WriteLine("EvteTo Mirage Server is in interactive mode");
            Console.WriteLine("Press 'Q' to terminate service");
            // Keys other than 'q' or 'Q' are read and ignored; Stop runs only after a quit key.
            while (char.ToLower(Console.ReadKey().KeyChar) != 'q')
            {}
            serverLoader.Stop();
        }

        public ServerLoader() : this(null)
        {            
        }

        public ServerLoader(ServiceBase myService) : base(myService)
        {
        }

        protected override ServerEventMajorCode ServiceGeneralErrorCode
        {
            get { return ServerEventMajorCode.SERVER_GENERAL_ERROR; }
        }

        private static void PrintHelp()
        {
            Console.WriteLine("Usage: Ralsalia.Server.Loader [custom guid location]");
        }

        /// <summary>
        /// Runs before any environment is built so later thread pool users start under the
        /// configured limits.
        /// </summary>
        private static void InitDotNetEnvironment()
        {
            int minWorkerThreads, minCompletionPortThreads;
            int maxWorkerThreads, maxCompletionPortThreads;
            ThreadPool.GetMaxThreads(out maxWorkerThreads, out maxCompletionPortThreads);

            logger.DebugFormat("Built-in .NET thread settings: worker threads = {0}, " +
                "completion port threads = {1}", 
                maxWorkerThreads, maxCompletionPortThreads);
            
            // The same value caps both worker and completion port threads; the default is 100.
            var iocp = ConfigurationManagerUtils.GetConfigInt("maxServerThreads", 100);

            // SetMaxThreads returns false, and leaves the limits unchanged, when the value is
            // below the pool's current minimums or the processor count, so the max threads are
            // read again after the call and the actual values are logged.
            if (!ThreadPool.SetMaxThreads(iocp, iocp))
            {
                logger.DebugFormat("Failed to set .NET thread settings. Using default values.");
            }

            ThreadPool.GetMaxThreads(out maxWorkerThreads, out maxCompletionPortThreads);

            logger.InfoFormat("Intializing server with max worker threads = {0}, max completion port threads = {1}",
                maxWorkerThreads, maxCompletionPortThreads);          

            ThreadPool.GetMinThreads(out minWorkerThreads, out minCompletionPortThreads);

            logger.InfoFormat("Intializing server with min worker threads = {0}, min completion port threads = {1}",
                minWorkerThreads, minCompletionPortThreads);
        }

        private void InitEnvironments()
        {
            // Initializes the configuration environment.
            DatabaseBasedConfigProvider databaseBasedConfigProvider = new DatabaseBasedConfigProvider();
            // The guid location is set before the provider becomes global, so any config read
            // after this point can see it.
            databaseBasedConfigProvider.SetConfigString
                ("serverGuidLocation", guidLocation);
            // From here on, ConfigEnvironment reads go through the database provider, which has
            // not yet loaded its data.
            ConfigEnvironment.SetProvider(databaseBasedConfigProvider);

            // From this point, we do have a configuration environment.

            loggingEnvironment = new LoggingEnvironment
                (EventSource.Server, "ServerEventLogger");
            // The database environment needs logging, and the common config load below needs the
            // database, so this order is fixed.
            databaseEnvironment = new DatabaseOnlyEnvironment(loggingEnvironment);  
     
            logger.Debug("Loading common configuration from database");
            databaseBasedConfigProvider.LoadCommonConfigFromDatabase(databaseEnvironment);
            // The log level is applied again because it may have come with the common
            // configuration just loaded.
            ResetLogLevel();

            // Initializes the network environment.
            var netEnv = new ServerNetEnvironment();

            // Initializes the IO thread pool
            threadPool = IoThreadPool.CreateThreadPool();

            // Initializes the underlying file-systems
            IFileSystem fileSystem = new NativeFileSystem(threadPool);
            // Both file systems share the single IO thread pool created above.
            IFileSystem nasFileSystem = new NasFileSystem(threadPool);

            logger.Debug("Building SIS2 technology configuration from database");
            // The SIS2 connection is prepared from database config before the common environment
            // is built.
            MongoDbUtils.PrepareSis2Connection(databaseEnvironment, databaseBasedConfigProvider);

            // Initializes the server common environment.
            serverCommonEnvironment = new ServerServiceCommonEnvironment(databaseEnvironment, fileSystem, netEnv);

            serverCommonEnvironment.InitGlobalFileSystems(fileSystem, nasFileSystem);

            // Initializes the server environment.
            serverEnvironment = new RealServerEnvironment(fileSystem, serverCommonEnvironment);
            // The server environment is started before its ServerId is used for the metric manager
            // and before server-specific config is loaded.
            serverEnvironment.Start();

            mongoMetricManager = CreateMongoMetricManager(databaseEnvironment, serverEnvironment.ServerCommonEnvironment.ServerId);

            logger.Debug("Loading server-specific configuration from database");
            // Server-specific settings can only load after the common environment knows which
            // server this is.
            databaseBasedConfigProvider.LoadSpecificServerConfigFromDatabase(serverCommonEnvironment);

            // The dedup index needs the volume mounter, so it is set up last.
            netEnv.InitDedupIndex(serverCommonEnvironment.VolumeMounter);            
        }

        private void StartQueues()
        {
            // Starts the work queue handler.
            logger.InfoFormat("Starting work queue handler");
            // The default delay is one minute (60000 ms).
            int startDelay = ConfigEnvironment.GetConfigNumericInt(
                "workQueueStartDelay",
                (int) TimeSpan.FromMinutes(1).TotalMilliseconds);
            serverEnvironment.WorkQueue.Start(startDelay);

            int serverId = serverCommonEnvironment.ServerId;

            // Called before the message dequeuer is created for this serverId.
            IgnoreIrrelevantMessages(serverId);

            // Start the message queue handler.
            logger.InfoFormat("Starting message queue handler");
            // The default polling interval is 30 seconds (30000 ms).
            int messagePollingInterval = ConfigEnvironment.GetConfigNumericInt(
                "messageQueuePollingInterval",
                (int)TimeSpan.FromSeconds(30).TotalMilliseconds);

            queueWorker = new PeriodicMessageQueueWorker(
                new MessageDequeuer(serverCommonEnvironment, serverId), messagePollingInterval);

            // The server must already exist here; InitNetworkServer runs before StartQueues in
            // LoadServer.
            var serverActor = new ServerMessageActor(server, serverEnvironment);
            new ServerMessageQueueWorker(serverActor).PrepareWorker(queueWorker);
            queueWorker.Start();
        }

        private void InitStatisticsAgent()
        {
            ServerStatisticsAgent statisticsAgentTask = new ServerStatisticsAgent(server);
            // Initialize runs on a pool thread, so startup does not wait for it.
            ThreadUtils.QueueWorkItem(statisticsAgentTask.Initialize);
            recursiveTasks.Add(statisticsAgentTask);
        }

        private static void InitStatisticsLogger()
        {
            PerformanceCountersCreator.SubscribePerformanceCounter(PerformanceCountersCategoryType.Server);

            // The default is 600000 ms, which is 10 minutes. The value is cast to int, so a config
            // value above int.MaxValue would overflow.
            var logInterval = ConfigEnvironment.GetConfigNumericLong("logStatsInterval", 600000L);

            StatManager<CounterNames>.Instance.EnableTimeSampling = true;
            StatManager<CounterNames>.Instance.ScheduleLog(LogFactory.GetStatLogger(), (int)logInterval);
        }

        private void InitStatisticsFramework()
        {
            // The false argument is passed as given to StatisticsIgnition.
            var fetcher = new StatisticsIgnition(serverCommonEnvironment, false);
            fetcher.Start();
            recursiveTasks.Add(fetcher);
        }

        private void InitNetworkServer()
        {
            logger.InfoFormat("Initializing server core");
            server = new ServerCore(serverEnvironment, RestartServer);            
        }

        private void PublishNetworkServer()
        {
            // Publishing is the last functional step, so clients can reach the server only after
            // queues and statistics are running.
            bool publishSuccessfully = serverEnvironment.Publisher.Republish(server, serverCommonEnvironment.NetEnvironment);

            if (!publishSuccessfully)
            {
                throw new ApplicationException("Unable to publish server - aborting start-up sequence");
            }
        }

        public override void Start()
        {
            base.Start();

            // Must be done before any initialization.
            InitDotNetEnvironment();

            // Runs after base.Start and after the thread settings are applied.
            ScheduleVersionCompatibility();
        }

        protected override void LoadServer()
        {
            // Initializes environments (logging, configuration, database, network).
            InitEnvironments();

            // InitEnvironments is outside the try, so failures there are not sent to
            // UnexpectedExceptionHandler from this method.
            try
            {
                // Create server D.S.
                InitNetworkServer();

                // Start the Mongo Arbiter recovery task.
                InitMongoArbiterRecoveryTask();            

                // Sign-up for the SIS2 Arbitrage, if required.
                AsyncSignUpForSis2Arbitrage();

                // Reset runtime status.
                ResetRuntimeStatus();
            
                // Runs after ResetRuntimeStatus, so queue cleanup happens before queue workers
                // begin.
                StartQueues();

                // Start server statistics collection
                InitStatisticsAgent();

                // Initialize the statistics reporting framework, that periodically pulls statistics from the service.
                InitStatisticsFramework();

                // Start logging performance.
                InitStatisticsLogger();

                PublishNetworkServer();

                // Reporting that server was started successfully
                GenerateStartupAuditEvent();

                // Lists the loaded assemblies after a successful start.
                ListAssemblies();

                logger.InfoFormat("The EvteTo Mirage Server service is ready");
            }
            catch (Exception ex)
            {                
                // Any failure from server creation through publishing goes here, flagged as
                // terminating.
                UnexpectedExceptionHandler(typeof (ServerLoader).Name, 
                    new UnhandledExceptionEventArgs(ex, true));
            }
        }

        /// <summary>
        /// Enables the given task by invoking the given method, unless the task should be disabled according to config.
        /// </summary>
        private void ConditionallyEnableTask(Action enableTask, string disableTaskConfiguration)
        {
            // Config tasks.
            bool disableTask = ConfigEnvironment.GetConfigBool(disableTaskConfiguration, false);

            // Block if task should run.
            if (!disableTask)
            {
                // The task is enabled when the config key is missing or false.
                enableTask.Invoke();
            }
        }

        /// <summary>
        /// When disabled, mongoServiceRecoveryTask stays null and the sign-up step skips starting
        /// it.
        /// </summary>
        private void InitMongoArbiterRecoveryTask()
        {
            // Prepare the task to enable.
            Action enableTask = () =>
            {
                // Init the task; hold its reference.
                mongoServiceRecoveryTask = new MongoArbiterRecoveryTask(serverCommonEnvironment, null);

                // Hold the task in the server recurring task list.
                recursiveTasks.Add(mongoServiceRecoveryTask);
            };

            // Enable if it is needed.
            ConditionallyEnableTask(enableTask, "disableMongoServiceRecoveryTask");
        }

        protected override void InternalStop()
        {
            // Only the first call runs shutdown; later or concurrent calls return at once.
            if (Interlocked.Increment(ref stopInvocationCounter) > 1)
            {
                logger.InfoFormat("Stop has been called before, ignoring");
                return;
            }

            // This is prepared before any IgnoreExceptions call below.
            BePreparedNotToUseDirectInvocationsInIgnoreExceptions();

            logger.InfoFormat("Stopping server...");

            // Each step is wrapped in IgnoreExceptions so one failure does not stop the rest of
            // the shutdown.
            IgnoreExceptions(StopStatisticsFramework);

            // Storage is readied for shutdown before the shutdown event is written to it.
            IgnoreExceptions(() => Storage.PrepareForShutdown());

            IgnoreExceptions(() =>
                EventLogger.ReportAndLogEvent(EventSeverity.Info,
                ServerEventMajorCode.SERVER_STOPPED,
                ServerEventMinorCode.NONE));

            IgnoreExceptions(LogShutdownStats);

            // Must explicitly set the publisher to unpublish, otherwise it might not 
            // happen in a timely manner.
            logger.InfoFormat("Unpublishing server...");
            IgnoreExceptions(() => serverEnvironment.Publisher.Shutdown());

            // Stops net rate monitoring
            logger.InfoFormat("Stopping net rates monitoring...");
            // Net monitoring stops before clients are disconnected.
            IgnoreExceptions(() => server.StopNetMonitoring());

            // Disconnect all RPC clients will call back into the server, must do by that time.
            logger.InfoFormat("Disconnecting clients...");
            var disconnectSync = new Synchronizer();
            // Disconnection finishes asynchronously. The wait on disconnectSync is at the very
            // end, so the other steps overlap with it.
            IgnoreExceptions(() => DisconnectAllClients(disconnectSync));            

            // Must stop the work queue before shutting down the file processing modules 
            // to avoid crashes due to already-remvoed directories during WQ item processing.
            logger.InfoFormat("Stopping work queue...");
            IgnoreExceptions(() => serverEnvironment.WorkQueue.Stop());

            // Blocks until work queue is stopped
            logger.InfoFormat("Blocking until work queue is stopped...");
            // Stop does not wait for the items in progress, so this waits for them before the
            // disk processes stop and the caches close.
            IgnoreExceptions(() => serverEnvironment.WorkQueue.BlockUntilStopped());            

            // Cancel all recursive tasks.
            IgnoreExceptions(() => serverEnvironment.Stop());

            // Shuts down the in-memory volume table.          
            logger.InfoFormat("Stopping disk processes...");
            // Disk processes stop only after the work queue has stopped, and the caches are
            // flushed afterwards.
            IgnoreExceptions(() => serverCommonEnvironment.SignalShutdown());

            // Flush the chunk store
            logger.InfoFormat("Flushing block-level cache...");
            IgnoreExceptions(() => serverEnvironment.ChunkStoreCache.Close());            

            // Flush metadata cache
            logger.InfoFormat("Flushing meta-data cache...");
            IgnoreExceptions(() => serverCommonEnvironment.MetaDataCache.Close());

            // Stop the message queue worker.
            logger.InfoFormat("Stopping message queue...");
            IgnoreExceptions(() => queueWorker.Stop());

            // Cleans up all the queue tables during previous shut down.
            logger.InfoFormat("Cleaning-up database queues...");
            // The node and cleaner cached at startup are reused if they exist.
            IgnoreExceptions(() => CleanupDatabaseQueues("service-stop"));

            // If DisconnectAllClients throws before notifying, this wait may not return.
            disconnectSync.BlockUntilNotifyComplete();
        }

        private void DisconnectAllClients(Synchronizer disconnectSync)
        {
            // Stop can run before InitNetworkServer sets server; completing the synchronizer here
            // keeps the final wait from hanging.
            if (server == null)
            {
                disconnectSync.NotifyComplete();
                return;
            }

            server.DisconnectAllClients(disconnectSync.NotifyComplete);
        }

        protected override string ServiceName
        {
            get { return "Server"; }
        }

        /// <summary>
        /// Reset the database queues during the operation.
        /// </summary>
        private void CleanupDatabaseQueues(string loggingEvent)
        {
            // Both the cleaner and the node are created lazily and then cached for the start and
            // stop cleanups.
            if (cleanerOperator == null)
            {
                cleanerOperator = new JanitorOperations(serverCommonEnvironment, null, null);
            }

            if (myNode == null)
            {
                // Assumes the node for ServerId exists; a null result would fail at myNode.ID.
                myNode = Storage.RunQuery(session => CommonStorageOperations.GetServerNodeById(session,
                    serverCommonEnvironment.ServerId));
            }

            logger.InfoFormat("Cleanup database queues on server id: {0} (event: {1})",
                myNode.ID,
                loggingEvent);
            cleanerOperator.CleanupServer(myNode, false);
        }

        private void AsyncSignUpForSis2Arbitrage()
        {
            // Sign-up runs off the startup thread, so LoadServer can continue and publish without
            // waiting for it.
            ThreadUtils.QueueAnonymousWorkItem(SignUpForSis2Arbitrage);
        }

        private void SignUpForSis2Arbitrage()
        {
            Logger.SetContext("MongoArbitrage");                        

            string installDirectory = MongoDbUtils.GetArbitterInstallDirectory();

            logger.InfoFormat("Signing-up for SIS2 Arbitrage in: {0}", installDirectory);

            // Gets the server node itself through its identifier.
            ServerNode serverNode = Storage.RunQuery(session => CommonStorageOperations.GetServerNodeById(session,
                    serverCommonEnvironment.ServerId));

            DateTime currentTime = DateTime.UtcNow;

            IMongoConfigurer mongoConfigurer = new MongoConfigurerFactory().CreateMongoConfigurer(serverCommonEnvironment, new ManagementServiceManager(),
                installDirectory, new MongoReplsetOperations(installDirectory), mongoMetricManager);

            // The name says the arbiter is added to the database only if required.
            mongoConfigurer.AddLocalArbiterToDbIfRequired(installDirectory, serverNode);

            logger.InfoFormat("Finished signing-up for SIS2 Arbitrage in: {0} ms", (DateTime.UtcNow - currentTime).TotalMilliseconds);

            // The recovery task starts only after sign-up, and only when it was not disabled by
            // config.
            if (mongoServiceRecoveryTask != null)
            {
                // Reset the context.
                Logger.ClearContext();

                // Starts the task that monitors the Mongo arbiters.
                mongoServiceRecoveryTask.Start();
            }
        }

        private void ResetRuntimeStatus()
        {
            int serverId = serverCommonEnvironment.ServerId;
            // Containers are marked disconnected at startup, since none can be connected before
            // publishing.
            Storage.RunUpdate(session => CommonStorageOperations.
                BatchUpdateContainerConnectStatus(session, serverId, ContainerState.Disconnected));
           
            Storage.RunUpdate(session => CommonStorageOperations.BatchUpdateTasksStatus(session, serverId));
            CleanupDatabaseQueues("service-start");
        }

        private void GenerateStartupAuditEvent()
        {
            EventLogger.ReportAndLogEvent(EventSeverity.Info,
                ServerEventMajorCode.SERVER_LOADED,
                ServerEventMinorCode.NONE
                );
        }
    }
}
