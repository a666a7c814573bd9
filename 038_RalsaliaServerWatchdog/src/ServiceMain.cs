/*
 * Windows service that assembles the watchdog on start and tears it down on stop. OnStart names
 * the event log source and moves the working directory to the executable's folder. It then reads
 * Settings, builds the ExternalRunner and passes that runner's OnStateChanged method to a new
 * Watcher as its state callback. OnStop disposes the watcher before the runner, so the timer is
 * stopped before the log it writes to is closed.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.IO;
using System.Reflection;
using Ralsalia.Server.Watchdog.Properties;

namespace Ralsalia.Server.Watchdog
{
    public class ServiceMain : ServiceBase
    {
        private Watcher watcher;
        private ExternalRunner runner;
        private IContainer components;

        public ServiceMain()
        {
            this.InitializeComponent();
        }

        protected override void OnStart(String[] args)
        {
            // Must be set before the first WriteEntry; the runner and watcher share this same
            // EventLog instance.
            this.EventLog.Source = "EvteTo Mirage Watchdog service";
            this.EventLog.WriteEntry("Starting watchdog service", System.Diagnostics.EventLogEntryType.Information);

            var location = Assembly.GetExecutingAssembly().Location;
            if (!string.IsNullOrEmpty(location))
            {
                location = Path.GetDirectoryName(location);
                // Lets relative command paths in the settings resolve against the service's own
                // folder.
                Environment.CurrentDirectory = location;
            }

            var settings = new Settings();
            this.runner = new ExternalRunner(
                settings.OnDeadProcess,
                settings.OnDeadArgs,
                settings.OnFullProcess,
                settings.OnFullArgs,
                settings.OnAliveProcess,
                settings.OnAliveArgs,
                this.EventLog);

            // The timer starts inside the constructor, so the first check runs one poll period
            // after this call.
            this.watcher = new Watcher(
                settings.PollTimeMs,
                settings.ServiceName,
                settings.ListenPort,
                this.runner.OnStateChanged,
                this.EventLog);
        }

        protected override void OnStop()
        {
            this.watcher.Dispose();
            this.runner.Dispose();
        }

        protected override void Dispose(Boolean disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new Container();
            this.ServiceName = "ServiceMain";
        }
    }
}
