using System;
using System.Threading;
using Ralsalia.Common.Exceptions;
using Ralsalia.Server.Admin;

namespace Ralsalia.Server.Tools.Installation
{
    /// <summary>
    /// Base class for removing RVMs and retiring/promoting replica clients
    /// </summary>
    class RvmApiActionRunner
    {
        /// <summary>
        /// Number of attempts for each of the steps
        /// </summary>
        protected const int Tries = 10;

        /// <summary>
        /// The wait in between attempts for the step.
        /// Should be long enough to wait for the API action to be fully executed.
        /// </summary>
        protected const int Timeout = 5000;

        protected readonly string remoteHost;
        protected RvmApiConnector rvmApiConnector;

        protected RvmApiActionRunner(string remoteHost)
        {
            this.remoteHost = remoteHost;
        }

        /// <summary>
        /// Perform an action on the remote host and retry it when it fails with a non-fatal exception
        /// </summary>
        /// <param name="action">an action that performs API calls on the remote host</param>
        /// <param name="stepName">name of the step (for debug and error logging)</param>
        protected bool RunRvmApiAction(Action action, string stepName)
        {
            // Retries use the same policy as RunAction, so this only gives the call a named entry
            // point.
            return RunAction(action, stepName);
        }

        /// <summary>
        /// Makes up to Tries attempts, waiting Timeout milliseconds after each failure, and returns
        /// false when all of them fail. With 10 attempts the total wait is up to 50 seconds.
        /// </summary>
        protected bool RunAction(Action action, string stepName)
        {
            bool result = false;
            for (int tryNumber = 0; tryNumber < Tries; tryNumber++)
            {
                try
                {
                    action();
                    Console.WriteLine("Step ({0}) succeeded (attempt {1})", stepName, tryNumber + 1);
                    result = true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    Console.WriteLine("Failed in one of the steps ({0}). Retrying ({1} out of {2})...", stepName, tryNumber + 1, Tries);
                    Console.WriteLine(); //new line for readability

                    // A fatal exception is rethrown at once, after its message has been printed.
                    // Non-fatal ones lead to another attempt.
                    if (ExceptionUtils.IsExceptionFatal(ex))
                        throw;

                }

                if (result)
                    break;

                // The wait is skipped after a success but still happens after the last failed
                // attempt.
                Thread.Sleep(Timeout);
            }
            return result;
        }

        protected void InitRvmApiConnector()
        {
            rvmApiConnector = new RvmApiConnector(remoteHost);
        }

        protected void RvmApiConnectorShutdown()
        {
            // InitRvmApiConnector must be called first, otherwise rvmApiConnector is null.
            rvmApiConnector.Shutdown();
        }
    }
}
