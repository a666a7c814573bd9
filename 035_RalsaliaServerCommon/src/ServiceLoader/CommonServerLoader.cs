using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using NHibernate.Criterion;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Events;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Stat;
using Ralsalia.Common.Time;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem.BatchingUnit;
using Ralsalia.Server.Common.Logging;
using Ralsalia.Server.Common.MessageQueue;
using Ralsalia.Server.Common.StatisticsInfrastructure;

namespace Ralsalia.Server.Common.ServiceLoader
{
    /// <summary>
    /// What the server and the management server share in starting and stopping: Start loads
    /// the server in the calling thread, Stop shuts it down and then stops the recursive tasks
    /// the loader collected. A failure that escapes is reported and, when terminating, stops the
    /// service.
    /// </summary>
    public abstract class CommonServerLoader
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(CommonServerLoader));

        /// <summary>
        /// Messages that lose their meaning when the node restarts: they concern clients or
        /// transfers of the previous run, or ask for the restart that is happening.
        /// </summary>
        private static readonly MessageType[] messagesIrrelevantAfterRestart =
        {
            MessageType.DisconnectClient, MessageType.RestartClient, MessageType.CancelDownload,
            MessageType.CancelActiveDownloads, MessageType.CancelBiCaching, MessageType.StopServer,
            MessageType.DumpInfo, MessageType.DumpQueuesContents, MessageType.GetProbHandlerNetworkMeasures,
            MessageType.RemoveCvd_DEPRECATED, MessageType.SetLocalConfigParameter_DEPRECATED, MessageType.RemoteAssistance_REMOVED
        };

        private readonly ServiceBase service;
        private volatile bool ignoreExceptionsInBackground;

        protected ILoggingEnvironment loggingEnvironment;
        protected IDatabaseEnvironment databaseEnvironment;
        protected IServerCommonEnvironment serverCommonEnvironment;
        protected IoThreadPool threadPool;
        protected PeriodicMessageQueueWorker queueWorker;
        protected readonly IList<IRecursiveTask> recursiveTasks = new List<IRecursiveTask>();
        protected int stopInvocationCounter;

        protected CommonServerLoader(ServiceBase service)
        {
            this.service = service;
        }

        /// <summary>
        /// The name the service is known by, used in the log.
        /// </summary>
        protected abstract string ServiceName { get; }

        /// <summary>
        /// The event code reported when the service fails as a whole.
        /// </summary>
        protected abstract ServerEventMajorCode ServiceGeneralErrorCode { get; }

        protected abstract void LoadServer();

        protected abstract void InternalStop();

        protected IStorage Storage
        {
            get { return databaseEnvironment.Storage; }
        }

        protected IEventLogger EventLogger
        {
            get { return databaseEnvironment.EventLogger; }
        }

        protected ICommonStorageOperations CommonStorageOperations
        {
            get { return databaseEnvironment.CommonStorageOperations; }
        }

        public virtual void Start()
        {
            LogFactory.Init();
            AppDomain.CurrentDomain.UnhandledException += UnexpectedExceptionHandler;
            logger.InfoFormat("Starting the {0} service, version {1}", ServiceName, VersionUtils.GetServerVersion());
            LoadServer();
        }

        public void Stop()
        {
            logger.InfoFormat("Stopping the {0} service", ServiceName);
            InternalStop();
            foreach (IRecursiveTask task in recursiveTasks.Reverse())
            {
                IgnoreExceptions(task.Stop);
            }
            if (threadPool != null)
            {
                IgnoreExceptions(threadPool.ShutdownAndWaitForCompletion);
            }
            AppDomain.CurrentDomain.UnhandledException -= UnexpectedExceptionHandler;
            logger.InfoFormat("The {0} service stopped", ServiceName);
        }

        /// <summary>
        /// Reports an exception nobody caught. A terminating one ends the service: it is stopped
        /// through its service host when it runs as a service, and the process exits otherwise.
        /// </summary>
        public void UnexpectedExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            var exception = args.ExceptionObject as Exception;
            logger.Error(string.Format("Unexpected exception in {0} (terminating: {1})", sender, args.IsTerminating), exception);
            IgnoreExceptions(() =>
            {
                if (databaseEnvironment != null)
                {
                    EventLogger.ReportAndLogEvent(EventSeverity.Critical, ServiceGeneralErrorCode, ServerEventMinorCode.INTERNAL_ERROR, exception);
                }
                else if (loggingEnvironment != null)
                {
                    loggingEnvironment.WinEventLogger.LogEvent(EventSeverity.Critical, ServiceGeneralErrorCode, ServerEventMinorCode.INTERNAL_ERROR, exception);
                }
            });
            if (args.IsTerminating)
            {
                if (service != null)
                {
                    ThreadUtils.QueueAnonymousWorkItem(service.Stop);
                }
                else
                {
                    Environment.Exit(1);
                }
            }
        }

        /// <summary>
        /// Applies the log level of the configuration ("rootLogLevel"), when it has one.
        /// </summary>
        protected void ResetLogLevel()
        {
            if (ConfigEnvironment.HasConfigString(ConfigParameter.RootLogLevel))
            {
                LogAdapter.SetLogLevelInMemory(ConfigEnvironment.GetConfigString(ConfigParameter.RootLogLevel));
            }
        }

        /// <summary>
        /// Runs a shutdown step; its failure is logged and does not stop the steps after it.
        /// </summary>
        protected void IgnoreExceptions(Action action)
        {
            try
            {
                if (ignoreExceptionsInBackground)
                {
                    // A step that hangs must not hold the whole shutdown: each runs in its own
                    // thread, waited for up to the shutdown step timeout.
                    var thread = new Thread(() => RunLoggingFailure(action)) { IsBackground = true };
                    thread.Start();
                    if (!thread.Join(ConfigEnvironment.GetConfigNumericInt("shutdownStepTimeoutMs", 60000)))
                    {
                        logger.WarnFormat("A shutdown step of {0} did not finish in time, going on", ServiceName);
                    }
                }
                else
                {
                    RunLoggingFailure(action);
                }
            }
            catch (Exception e)
            {
                logger.Warn("Ignoring exception", e);
            }
        }

        private static void RunLoggingFailure(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                logger.Warn("Ignoring exception", e);
            }
        }

        /// <summary>
        /// From here on, IgnoreExceptions runs each step in a thread of its own, with a timeout, so
        /// the shutdown goes on past a step that hangs.
        /// </summary>
        protected void BePreparedNotToUseDirectInvocationsInIgnoreExceptions()
        {
            ignoreExceptionsInBackground = true;
        }

        /// <summary>
        /// Checks, off the starting thread, that these binaries match the system version the
        /// database keeps, and reports a mismatch.
        /// </summary>
        protected void ScheduleVersionCompatibility()
        {
            ThreadUtils.QueueAnonymousWorkItem(() => IgnoreExceptions(CheckVersionCompatibility));
        }

        private void CheckVersionCompatibility()
        {
            string systemVersion = ConfigEnvironment.GetConfigString(ConfigParameter.SystemVersion, null);
            if (systemVersion == null || VersionUtils.IsCompatibleWithSystemVersion(systemVersion))
            {
                return;
            }
            logger.WarnFormat("Server version {0} differs from the system version {1}", VersionUtils.GetServerVersion(), systemVersion);
            EventLogger.ReportAndLogEvent(EventSeverity.Warning, ServerEventMajorCode.INCOMPATIBLE_SERVER_VERSION,
                ServerEventMinorCode.INCOMPATIBLE_SERVER_VER_DETAILS, VersionUtils.GetServerVersion().ToString(), systemVersion);
        }

        /// <summary>
        /// Deletes this node's queued messages that a restart made pointless.
        /// </summary>
        protected void IgnoreIrrelevantMessages(int serverId)
        {
            byte[] types = messagesIrrelevantAfterRestart.Select(t => (byte)t).ToArray();
            int deleted = Storage.RunUpdate(session =>
            {
                IList<Message> messages = session.CreateCriteria(typeof(Message))
                    .Add(Restrictions.Eq("destination", serverId))
                    .Add(Restrictions.In("messageType", types))
                    .List<Message>();
                foreach (Message message in messages)
                {
                    session.Delete(message);
                }
                return messages.Count;
            });
            logger.InfoFormat("Ignored {0} queued messages left from the previous run", deleted);
        }

        /// <summary>
        /// Restarts the service: stops it and starts it again, in a thread of its own so the
        /// caller (a message handler, for one) is not stopped under its feet.
        /// </summary>
        protected void RestartServer()
        {
            logger.InfoFormat("Restarting the {0} service", ServiceName);
            var restart = new Thread(() =>
            {
                Stop();
                Interlocked.Exchange(ref stopInvocationCounter, 0);
                ignoreExceptionsInBackground = false;
                Start();
            }) { IsBackground = false, Name = "ServiceRestart" };
            restart.Start();
        }

        protected void StopStatisticsFramework()
        {
            CommonServerStatisticsInfrastructure.DisposeInfrastructure();
        }

        protected void LogShutdownStats()
        {
            StatManager<CounterNames>.Instance.LogAll(LogFactory.GetStatLogger());
        }

        protected static void ListAssemblies()
        {
            logger.Debug("Listing loaded assemblies:");
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                logger.Debug(assembly.FullName);
            }
        }

        /// <summary>
        /// The manager that gathers the Mongo health samples of this node and reports when one of
        /// them crosses its threshold.
        /// </summary>
        protected IMongoMetricManager CreateMongoMetricManager(IDatabaseEnvironment environment, int serverId)
        {
            return new MongoMetricManager(environment, serverId);
        }
    }
}
