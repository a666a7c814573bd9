/*
 * Runs work on an eight-thread pool and routes each outcome back through the management console's
 * DoInvoke. After the background method finishes, its result goes to the foreground method, a
 * license fault goes to the console's license handler, and other non-fatal errors go to the error
 * handler. A given finallyAction is dispatched after any of these. After Stop, new tasks are
 * logged and dropped.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Logger;
using Management.ClientCommon;
using Ralsalia.Management.Common;
using System.ServiceModel;

namespace Ralsalia.Management.PresentationShell
{
    /// <summary>
    /// Handle tasks (from other tasks result) passed to us
    /// </summary>
    public class Executer
    {
        private static readonly ILogger logger =
            LogFactory.GetLogger(typeof (Executer));
        
        private readonly IManagementConsole console;

        /// <summary>
        /// Fixed at eight threads, so at most eight background methods run at once and later tasks
        /// wait in the pool's first-in, first-out queue.
        /// </summary>
        private readonly ManagedThreadPool pool = new ManagedThreadPool(8);

        public Executer(IManagementConsole managementConsole)
        {
            console = managementConsole;
        }

        /// <summary>
        /// Enqueue accepts tasks before this, but they only start once the pool's threads are
        /// running.
        /// </summary>
        public void Start()
        {
            pool.Start();
        }

        public void Stop()
        {
            pool.Stop();
        }

        /// <summary>
        /// Adapts a void background method into a Func that returns a dummy 0, and makes the
        /// foreground method ignore that value, so the generic overload holds all the dispatch
        /// logic.
        /// </summary>
        public void ASyncInvoke(
            object context,
            Action backgroundMethod,
            Action foregroundMethod,
            Action<Exception> handleError,
            Action finallyAction)
        {
            ASyncInvoke(context, 
                () =>
                    {
                        backgroundMethod();
                        return 0;
                    }, 
                x => foregroundMethod(),
                handleError,
                finallyAction);
        }

        public void ASyncInvoke<T>(
            object context,
            Func<T> backgroundMethod,
            Action<T> foregroundMethod,
            Action<Exception> handleError,
            Action finallyAction)
        {
            try
            {
                pool.Enqueue(() =>
                {
                    try
                    {
                        T rv = backgroundMethod();

                        // Assigning the generic method to a typed delegate lets DoInvoke receive
                        // it as a plain delegate, with its arguments supplied in the object array
                        // below in parameter order.
                        Action<Action<T>, T, Action<Exception>> wrappedForegroundMethodFunc
                            = WrapForegroundMethod;

                        console.DoInvoke(wrappedForegroundMethodFunc, new object[] {
                            foregroundMethod,
                            rv,
                            handleError });
                    }
                    catch (FaultException<LicenseFault>)
                    {
                        // A license fault bypasses handleError; the console reports it using the
                        // caller's context, the only place context is used.
                        console.HandleLicenseFailure(context);
                    }
                    catch (Exception e)
                    {
                        // A fatal exception escapes to the pool thread, whose loop swallows it,
                        // though the finally block below still dispatches finallyAction.
                        if (ExceptionUtils.IsExceptionFatal(e))
                            throw;

                        console.DoInvoke(handleError, new object[] { e });
                    }
                    finally
                    {
                        // Skipped when no finallyAction is given; otherwise it runs after
                        // whichever path above was taken, also through DoInvoke.
                        if (finallyAction != null)
                        {
                            // should not throw exceptions
                            console.DoInvoke(new Action(
                                                  () =>
                                                      {
                                                          try
                                                          {
                                                              finallyAction();
                                                          }
                                                          catch (Exception e)
                                                          {
                                                              // Exceptions from finallyAction are logged at Debug
                                                              // level and never reach handleError.
                                                              logger.Debug("Unexpected exception in finally", e);
                                                          }
                                                      }));
                        }
                    }
                });
            }
            catch (Exception e)
            {
                // problem is it will not invoke neither the foreground nor the error methods,
                // who's going to deal with it?
                logger.Debug("Error while enqueuing task to thread pool", e);
            }
        }

        /// <summary>
        /// Executes through DoInvoke; a non-fatal exception from the foreground method goes to
        /// handleError, and if the handler throws too, the foreground exception, not the handler's,
        /// is logged.
        /// </summary>
        private static void WrapForegroundMethod<T>(
            Action<T> foregroundMethod, T rv, Action<Exception> handleError)
        {
            try
            {
                foregroundMethod(rv);
            }
            catch (Exception e)
            {
                if (ExceptionUtils.IsExceptionFatal(e))
                    throw;

                try
                {
                    handleError(e);
                }
                catch (Exception)
                {
                    // avoid crash in the UI thread
                    logger.Error("Error in UI thread", e);
                }
            }
        } 
    }
}
