/*
 * Wraps a named, global, manual-reset Windows event that starts unsignalled. Initialize creates
 * the event or opens the existing one with that name, and Signal sets it; the event stays set, so
 * every waiter on the name is released. If Initialize failed or was never called, Signal only logs
 * a warning.
 */
using System;
using System.Threading;
using Ralsalia.Common.Logger;

namespace Ralsalia.Desktop.Service
{
    public class QaShutdownEvent
    {
        public static EventWaitHandle waitHandle;
        private static ILogger logger = LogFactory.GetLogger(typeof(QaShutdownEvent));

        public static void Initialize()
        {
            try
            {
                // On failure waitHandle stays null, and Signal then only warns.
                waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset, "Global\\MirageShutdownEvent");
            }
            catch (Exception e)
            {
                logger.TraceFormat("Failed to initialize WaitHandle: {0}", e.Message);
            }
        }

        public static void Signal()
        {
            if (waitHandle == null)
            {
                logger.Warn("No event, so not signalling");
                return;
            }

            try
            {
                waitHandle.Set();
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to set WaitHandle: {0}", e);
            }
        }
    }
}
