using System;
using System.Diagnostics;
using System.Threading;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Time;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.StatisticsInfrastructure
{
    /// <summary>
    /// Samples a server process's figures every "serverStatsRefreshInterval" milliseconds (a
    /// minute by default) through the agent's update action. Counts that cost database queries
    /// are sampled only every "databaseServerStatsRefreshIntervalCycles" periods.
    /// </summary>
    public abstract class StatisticsAgentBase : IRecursiveTask
    {
        protected static readonly ILogger logger = LogFactory.GetLogger(typeof(StatisticsAgentBase));

        private readonly object timerLock = new object();
        private Timer timer;
        private TimeSpan lastProcessorTime;
        private DateTime lastSampleTime;

        protected readonly int serverId;

        /// <summary>
        /// Counts the periods sampled so far; the agent advances it after each successful update.
        /// </summary>
        protected int periodCounter;

        protected StatisticsAgentBase(IServerCommonEnvironment serverCommonEnvironment)
        {
            ServerCommonEnvironment = serverCommonEnvironment;
            serverId = serverCommonEnvironment.ServerId;
            lastProcessorTime = Process.GetCurrentProcess().TotalProcessorTime;
            lastSampleTime = DateTime.UtcNow;
        }

        protected IServerCommonEnvironment ServerCommonEnvironment { get; private set; }

        protected IStorage Storage
        {
            get { return ServerCommonEnvironment.Storage; }
        }

        /// <summary>
        /// What each period runs; the agent sets it.
        /// </summary>
        protected TimerCallback UpdateStatisticsAction { get; set; }

        /// <summary>
        /// Starts sampling; the first period runs at once.
        /// </summary>
        public void Initialize()
        {
            Start();
        }

        public void Start()
        {
            int period = ConfigEnvironment.GetConfigNumericInt("serverStatsRefreshInterval", 60000);
            lock (timerLock)
            {
                if (timer == null)
                {
                    timer = new Timer(state => UpdateStatisticsAction(state), null, 0, period);
                }
            }
        }

        public virtual void Stop()
        {
            lock (timerLock)
            {
                if (timer != null)
                {
                    timer.Dispose();
                    timer = null;
                }
            }
        }

        public void Dispose()
        {
            Stop();
        }

        protected bool IsItTimeToSampleMetrics(int intervalInPeriods)
        {
            return intervalInPeriods <= 1 || periodCounter % intervalInPeriods == 0;
        }

        protected int GetDatabaseStatsRefreshInterval()
        {
            return ConfigEnvironment.GetConfigNumericInt(ConfigParameter.DatabaseServerStatsRefreshInterval, 10);
        }

        protected long GetProcessUpTimeInSeconds()
        {
            return (long)(DateTime.Now - Process.GetCurrentProcess().StartTime).TotalSeconds;
        }

        /// <summary>
        /// The share of the machine's processors this process used since the last sample, in
        /// percent.
        /// </summary>
        protected int GetCurrentCpuUsage()
        {
            TimeSpan processorTime = Process.GetCurrentProcess().TotalProcessorTime;
            DateTime now = DateTime.UtcNow;
            double elapsed = (now - lastSampleTime).TotalMilliseconds * Environment.ProcessorCount;
            double used = (processorTime - lastProcessorTime).TotalMilliseconds;
            lastProcessorTime = processorTime;
            lastSampleTime = now;
            return elapsed <= 0 ? 0 : (int)Math.Min(100, Math.Round(100 * used / elapsed));
        }

        /// <summary>
        /// The machine's memory in use, in bytes.
        /// </summary>
        protected long GetUsedMemory()
        {
            try
            {
                var info = new Microsoft.VisualBasic.Devices.ComputerInfo();
                return (long)(info.TotalPhysicalMemory - info.AvailablePhysicalMemory);
            }
            catch (Exception e)
            {
                logger.Debug("Memory figures not available", e);
                return Process.GetCurrentProcess().WorkingSet64;
            }
        }

        /// <summary>
        /// The machine's physical memory, in bytes.
        /// </summary>
        protected long GetTotalRam()
        {
            try
            {
                return (long)new Microsoft.VisualBasic.Devices.ComputerInfo().TotalPhysicalMemory;
            }
            catch (Exception e)
            {
                logger.Debug("Memory figures not available", e);
                return 0;
            }
        }
    }
}
