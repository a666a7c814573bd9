/*
 * Polls a named Windows service on a fixed timer and sorts it into one of three states. It is Dead
 * when the service is not Running, Full when it runs but no TCP listener uses the configured port,
 * and Alive when both checks pass. Each tick recomputes the state and reports it through the
 * callback only when it differs from the last reported one. That comparison is made under a lock,
 * so overlapping ticks cannot report the same change twice. The state starts as NoState, so the
 * first successful tick always reports.
 */
using System;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Threading;

namespace Ralsalia.Server.Watchdog
{
    internal enum State
    {
        /// <summary>
        /// Default value of currentState; no tick produces it.
        /// </summary>
        NoState,
        Dead,
        Full,
        Alive
    }

    internal class Watcher : IDisposable
    {
        private readonly Timer timer;
        private readonly String serviceName;
        private readonly Int32 port;
        private readonly Action<State> onStateChanged;
        private readonly EventLog eventLog;
        private State currentState;
        private readonly Object stateLock = new Object();

        public Watcher(
            Int32 period,
            String serviceName,
            Int32 port,
            Action<State> onStateChanged,
            EventLog eventLog)
        {
            this.serviceName = serviceName;
            this.port = port;
            this.onStateChanged = onStateChanged;
            this.eventLog = eventLog;

            this.timer = new Timer(this.OnTick);
            // Due time equals period: the first tick comes one period after construction, then one
            // every period milliseconds.
            this.timer.Change(period, period);
        }

        private void OnTick(Object state)
        {
            try
            {
                if (this.CheckIsServiceUp())
                {
                    if (this.CheckListening())
                    {
                        this.ChangeState(State.Alive);
                    }
                    else
                    {
                        this.ChangeState(State.Full);
                    }
                }
                else
                {
                    this.ChangeState(State.Dead);
                }
            }
            catch (Exception e)
            {
                // The full exception text, including its stack trace, goes to the event log before
                // it is rethrown.
                this.eventLog.WriteEntry(string.Format("Failed checking/updating state: {0}", e), EventLogEntryType.Error);
                throw;
            }
        }

        private Boolean CheckIsServiceUp()
        {
            using (var service = new ServiceController(this.serviceName))
            {
                // Any status other than Running, such as StartPending or Stopped, counts as down,
                // so a service that is still starting reports Dead.
                var status = service.Status;
                return status == ServiceControllerStatus.Running;
            }
        }

        private Boolean CheckListening()
        {
            var properties = IPGlobalProperties.GetIPGlobalProperties();
            // A listener on any local address matches on the port alone, whichever process owns
            // it.
            var listeners = properties.GetActiveTcpListeners();
            foreach (var listener in listeners)
            {
                if (listener.Port == this.port)
                {
                    return true;
                }
            }

            return false;
        }

        private void ChangeState(State newState)
        {
            lock (this.stateLock)
            {
                // Repeated states are filtered here, so the callback sees only transitions: for
                // example, Alive, Alive, Full yields two calls.
                if (this.currentState != newState)
                {
                    this.currentState = newState;
                    // The callback runs inside the lock, so other ticks wait here until the
                    // external command for this change has exited.
                    this.onStateChanged(newState);
                }
            }
        }

        public void Dispose()
        {
            // Stops further ticks before disposing; Dispose without a wait handle does not wait
            // for a tick already in progress.
            this.timer.Change(Timeout.Infinite, Timeout.Infinite);
            this.timer.Dispose();
        }
    }
}
