/*
 * Turns the Windows system-required execution state on and off to keep the machine from sleeping
 * during work, gated by a caller-supplied configuration key. A failed Win32 call is only logged as
 * a warning and never thrown to the caller.
 */
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public class SleepDeprivation
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(SleepDeprivation));

        public static void AllowSystemSleep()
        {
            logger.TraceFormat("AllowSystemSleep: removing ES_SYSTEM_REQUIRED");

            // ES_CONTINUOUS without ES_SYSTEM_REQUIRED replaces the continuous state set by
            // PreventSystemSleep, letting idle sleep resume; a zero result marks the call as
            // failed.
            uint res = (uint)T.Self.GetWin32Api().SetThreadExecutionState(Win32Defs.EXECUTION_STATE.ES_CONTINUOUS);

            if (res == 0)
            {
                logger.WarnFormat("Failed to AllowSystemSleep");
            }
        }

        public static void PreventSystemSleep(string shouldPreventSleepKey)
        {
            // A false key leaves the execution state untouched, so any earlier setting stays in
            // force.
            if(!T.Self.GetConfiguration().GetConfigBool(shouldPreventSleepKey))
            {
                logger.TraceFormat("PreventSystemSleep: no need to prevent sleep ({0} = false)",shouldPreventSleepKey);
                return;
            }

            logger.TraceFormat("PreventSystemSleep: setting ES_SYSTEM_REQUIRED ({0} = true)",shouldPreventSleepKey);

            uint res = (uint)T.Self.GetWin32Api().SetThreadExecutionState(Win32Defs.EXECUTION_STATE.ES_CONTINUOUS | Win32Defs.EXECUTION_STATE.ES_SYSTEM_REQUIRED);

            if (res == 0)
            {
                logger.WarnFormat("Failed to PreventSystemSleep");
            }
        }
    }
}
