/*
 * Wraps a duplex WCF client for the ITimeMachine service so that its commands get a timeout and a
 * reconnect on failure. Each command method goes through RunRetries, which hands CallAction to
 * Timeouts.WaitFor together with timeoutMs. When a call throws, CallAction logs the innermost
 * error and replaces the proxy and its channel, so any later call uses a new connection. The two
 * progress getters call the current channel directly.
 */
using System;
using System.ServiceModel;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Common {
    public class TimeMachineProxy : MarshalByRefObject, ITimeMachineProxy {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(TimeMachineProxy));
        /// <summary>
        /// activeProxy owns the connection and activeChannel is its channel; ResetConnection always
        /// replaces both together.
        /// </summary>
        private TimeMachineInnerProxy activeProxy;
        private ITimeMachine activeChannel;
        private readonly int timeoutMs;
        private readonly InstanceContext context;

        public static TimeMachineProxy Create(InstanceContext context, int timeoutMs)
        {
            return new TimeMachineProxy(context, timeoutMs);
        }

        /// <summary>
        /// Starts true and the constructor sets it false; Dispose checks it so that a second call
        /// does nothing.
        /// </summary>
        private bool disposed = true;

        public TimeMachineProxy(InstanceContext context, int timeoutMs) {
            this.timeoutMs = timeoutMs;
            disposed = false;
            this.context = context;
            ResetConnection();
        }
        
        private void ResetConnection()
        {
            // On the first call from the constructor activeProxy is null, so nothing is closed; on
            // later calls the old proxy is closed before it is replaced.
            if (activeProxy != null) {
                SafeClose();
            }
            
            // Every new proxy reuses the same InstanceContext, so the callback object stays the
            // same across reconnects.
            activeProxy = new TimeMachineInnerProxy(context);
            activeChannel = activeProxy.BaseChannel;
        }

        public void GetFileVersions(string userSid, string path, bool isFile, ImageVersion archive) {
            RunRetries(() => activeChannel.GetFileVersions(userSid, path, isFile, archive));
        }

        public void GetArchives() {
            RunRetries(() => activeChannel.GetArchives());
        }

        public void GetDeletedFiles(string userSid, string[] directories, ImageVersion imageVersion) {
            RunRetries(() => activeChannel.GetDeletedFiles(userSid, directories, imageVersion));
        }

        public void RestoreFile(string userSid, string path, ImageVersion imageVersion, int notifierPid) {
            RunRetries(() => activeChannel.RestoreFile(userSid, path, imageVersion, notifierPid));
        }

        public void CancelRestoreFile() {
            RunRetries(() => activeChannel.CancelRestoreFile());
        }

        public void CancelGetDeletedFiles() {
            RunRetries(() => activeChannel.CancelGetDeletedFiles());
        }

        public TimeMachineProgress GetFileRestoreProgress() {
            // This call does not go through RunRetries, so any exception reaches the caller and
            // the connection is not reset.
            return activeChannel.GetFileRestoreProgress();
        }

        public TimeMachineProgress GetDeletedFilesProgress() {
            return activeChannel.GetDeletedFilesProgress();
        }

        public void RunRetries(Action action) {
            // A false result from WaitFor means the command did not succeed within timeoutMs, and
            // it is reported as a TimeMachineException.
            if (!Timeouts.WaitFor(() => CallAction(action), 1000, timeoutMs)) {
                throw new TimeMachineException("Command timeout");
            }
        }

        private bool CallAction(Action action) {
            try {
                action();
                return true;
            } catch (Exception e) {
                // Logs the message of the innermost exception rather than the message of the
                // exception that wraps it.
                logger.WarnFormat("CallActionAction {0} failed {1}", action.Method.Name, ExtractRootCause(e).Message);
                ResetConnection();
                return false;
            }
        }

        private static Exception ExtractRootCause(Exception exception) {
            Exception e = exception;
            Exception i;

            // If A wraps B and B wraps C, the loop steps from A to B to C and returns C.
            while ((i = e.InnerException) != null) {
                e = i;
            }

            return e;
        }

        public void Dispose() {
            if (disposed)
                return;
            disposed = true;
            SafeClose();
        }

        private void SafeClose() {
            // Exceptions from Close are swallowed, so a failing close does not stop a reconnect or
            // Dispose.
            try {
                activeProxy.Close();
                activeProxy = null;
            } catch (Exception) {
            }
        }
    }
}
