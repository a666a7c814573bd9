/*
 * Runs every file under the local driver library path that matches a search pattern, one after
 * another, as external scripts. The static entry point builds a runner, and the constructor reads
 * the library path and the configuration once. SafeGo then lists matching files in all
 * subdirectories and hands each one to SafeRunScript, so a failing script is logged and the
 * remaining scripts still run. Before each script, two environment variables are set to the commit
 * operation and the current desktop state, and each script is waited on with a timeout read from
 * configuration.
 */
using System;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Provide a simple interface for running each script within a directory.
    /// 
    /// Each script runs with two environment variables set:
    /// 
    /// MIRAGE_COMMIT_OPERATION - string (latest|checkpoint|rollback|snapshot)
    /// MIRAGE_DESKTOP_STATE - name of the transient desktop state.
    /// </summary>
    public class ErrandRunner
    {
        readonly ILogger logger = LogFactory.GetLogger(typeof(ErrandRunner));

        private string commitOperation;
        private string driverLibraryPath;
        private IConfiguration config;
        private string searchPattern;
        /// <summary>
        /// Passed unchanged to the shell execution of every script in this pass.
        /// </summary>
        private EventCodes.MajorCode eventCode;

        public static void RunScriptsInDriverLibrary(string commitOperation, string pattern, EventCodes.MajorCode eventCode)
        {
            var runner = new ErrandRunner(commitOperation, pattern, eventCode);
            runner.SafeGo();
        }

        public ErrandRunner(string commitOperation, string scriptPattern, EventCodes.MajorCode eventCode)
        {
            this.commitOperation = commitOperation;
            driverLibraryPath = T.Self.GetPathLore().GetPath(SpecialPath.LocalDriverLibraryPath);
            config = T.Self.GetConfiguration();
            searchPattern = scriptPattern;
            this.eventCode = eventCode;
        }

        /// <summary>
		/// SafeGo() captures and logs all errors.
        /// </summary>
	    public void SafeGo()
	    {
	        try
	        {
	            Go();
	        }
	        catch (Exception e)
	        {
	            // Per-script errors are already caught inside SafeRunScript, so in practice only a
	            // failure to list the directory reaches this handler, and it ends the pass with
	            // this single warning.
	            logger.WarnFormat("Searching for scripts could not list directory {0}, error: {1}", driverLibraryPath, e.Message);
	        }
	    }

        void Go()
        {
            var files = T.Self.GetFiles(driverLibraryPath, searchPattern, System.IO.SearchOption.AllDirectories);
            foreach (var file in files)
            {
                // Scripts run strictly one at a time, in the order the file listing returns them.
                SafeRunScript(file);
            }
        }

        void SafeRunScript(string scriptPath)
        {
            try
            {
                RunScript(scriptPath);
                logger.DebugFormat("Script completed execution successfully: {0}", scriptPath);
            }
            catch (Exception e)
            {
                logger.WarnFormat("Could not run script {0}, error: {1}", scriptPath, e.Message);
            }
        }

        void RunScript(string scriptPath)
        {
            // Both variables are set again before every script, so the desktop state value is read
            // fresh for each script rather than once per pass.
            T.Self.SetEnvironmentVariable("MIRAGE_COMMIT_OPERATION", commitOperation);
            T.Self.SetEnvironmentVariable("MIRAGE_DESKTOP_STATE", T.Self.GetMarquee().State.ToString());

            // The timeout is looked up on each call, so a configuration change made during a pass
            // applies to the scripts that follow.
            T.Self.ShellExecuteTillQuit(null, eventCode, scriptPath, "", Timeout("postScriptTimeoutInSeconds"), true);
        }

        private TimeSpan Timeout(string configurationKey)
        {
            var configTimeoutSeconds = config.GetConfigInt(configurationKey);
            // The configured value is in whole seconds; for example, 30 gives 30 × 10,000,000
            // ticks, which is 300,000,000 ticks, or 30 seconds. The multiplication is done in long
            // because TicksPerSecond is a long.
            return new TimeSpan(configTimeoutSeconds * TimeSpan.TicksPerSecond);
        }
    }
}
