/*
 * Slows this process's I/O by lowering its priority class and, unless I/O priorities are in use,
 * by sleeping at intervals. Each ThrottleIo call runs under a lock and weighs the configured mode,
 * the Enable/Disable switch, the reference-machine flag and the motion detector, then moves
 * between low and normal priority. Transfers drive the state: NotifyUploadingState marks an
 * upload, while NotifyTransferEndedAndEnable and Disable switch throttling on and off and re-read
 * the mode from configuration. The last applied priority is cached so Win32 calls happen only on a
 * change.
 */
using System;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;

// ReSharper disable FormatStringProblem

namespace Ralsalia.Desktop.Service
{
    public class Throttler : IThrottler
    {
         private static readonly ILogger logger = LogFactory.GetLogger(typeof(Throttler));

         private const string ThrottleUseIoPrioritiesKey = "throttleUseIoPriorities";
         private const string ThrottleAwakeTimeKey = "throttleAwakeTime";
         private const string ThrottleSleepTimeKey = "throttleSleepTime";
         private const string ThrottlingModeKey = "throttlingMode";

         /// <summary>
         /// Tick count when the last forced sleep ended; it starts at construction, so the first
         /// sleep comes only after a full awake period.
         /// </summary>
         private long lastSleepUtc;
         private bool tempEnabled;            // toggled by Transfer
         private bool isInUploadingState;     // toggled by Transfer

         private ProcessPriority lastPriority;
         private bool useIoPriorities;     

        public enum ThrottlingMode
        {
            Disabled,
            /// <summary>
            /// Names in configuration must match these exactly, since Enum.Parse is called without
            /// ignoring case.
            /// </summary>
            OnUserActivity,
            AlwaysEnabledOnUpload
        }
         private ThrottlingMode throttlingMode;

        private enum ProcessPriority
        {
            Low,
            Normal
        }        

        private readonly object lockObject = new object();

        public Throttler()
        {
            // useIoPriorities must be set before any SetPriorityIfNeeded call, which reads it.
            ToggleUseIoPriorities();
            ReadThrottlingModeFromConfig();
            logger.DebugFormat("Created, sleep time = {0}ms, awake time UTC = {1}, enabled = {2}.", SleepTimeMs, AwakeTimeUtc, Mode);

            tempEnabled = true;
            lastSleepUtc = UtcNow();            
            // Starting from Normal makes the following call actually apply Low, unless the mode is
            // Disabled.
            lastPriority = ProcessPriority.Normal;
            isInUploadingState = false;
            SetPriorityIfNeeded(ProcessPriority.Low);
        }

        private void ToggleUseIoPriorities()
        {
            // Windows versions with major version 5 or lower never use background mode, whatever
            // the configuration says.
            if (IsXp())
            {
                useIoPriorities = false;
                return;
            }

            useIoPriorities = T.Self.GetConfiguration().GetConfigBool(ThrottleUseIoPrioritiesKey);
            logger.DebugFormat("Using I/O priorities for throttling (instead of sleep) - experimental");
        }

        private bool IsXp()
        {
            return T.Self.GetOsVersion().Version.Major <= 5;
        }

        private long AwakeTimeUtc
        {
            get
            {
                // Milliseconds are converted to ticks, 10,000 per millisecond, to compare with
                // DateTime ticks: 500 ms gives 5,000,000 ticks.
                return T.Self.GetConfiguration().GetConfigInt(ThrottleAwakeTimeKey) * TimeSpan.TicksPerMillisecond;
            }
        }

        private int SleepTimeMs
        {
            get { return T.Self.GetConfiguration().GetConfigInt(ThrottleSleepTimeKey); }
        }

        private ThrottlingMode Mode
        { 
            get
            {
                return throttlingMode;
            }
        }

        private void ReadThrottlingModeFromConfig()
        {
            string currentThrottlingModeString = T.Self.GetConfiguration().GetConfigString(ThrottlingModeKey);

            try
            {
                throttlingMode = UnsafeParseThrottlingModeEnum(currentThrottlingModeString);
                logger.InfoFormat("ThrottlingMode configuration value: {0}", throttlingMode);
            }
            catch(Exception)
            {
                // If the default value is also invalid, this second parse throws out of the
                // method.
                string defaultThrottlingModeString = T.Self.GetDefaultConfigString(ThrottlingModeKey);

                logger.WarnFormat("ThrottlingMode configuration value has an invalid value = {0}, using the default value = {1}",currentThrottlingModeString,defaultThrottlingModeString);
                throttlingMode = UnsafeParseThrottlingModeEnum(defaultThrottlingModeString);
            }
        }

        private ThrottlingMode UnsafeParseThrottlingModeEnum(string throttlingModeString)
        {
            // Enum.Parse also accepts numeric strings, so a value such as 5 parses to an undefined
            // member; IsDefined rejects it.
            ThrottlingMode tempThrottlingMode = (ThrottlingMode)Enum.Parse(typeof (ThrottlingMode), throttlingModeString);
            if(!Enum.IsDefined(typeof(ThrottlingMode),tempThrottlingMode))
            {
                throw new ArgumentOutOfRangeException("throttlingModeString","ThrottlingMode is out of range: " + tempThrottlingMode);
            }

            return tempThrottlingMode;
        }

        public void ThrottleIo()
        {
            lock (lockObject)
            {
                UnsafeThrottleIo();
            }
        }

        public void NotifyUploadingState()
        {
            // Only AlwaysEnabledOnUpload reads this flag, to throttle regardless of user activity;
            // NotifyTransferEndedAndEnable clears it, but Disable does not.
            isInUploadingState = true;
        }

        public void NotifyTransferEndedAndEnable()
        {
            lock(lockObject)
            {
                logger.InfoFormat("Enable called.");

                ReadThrottlingModeFromConfig();
                // Applies low priority at once instead of waiting for the next ThrottleIo call.
                SetPriorityIfNeeded(ProcessPriority.Low);
                tempEnabled = true;
                isInUploadingState = false;
            }
        }

        public void Disable()
        {
            lock (lockObject)
            {
                logger.InfoFormat("Disable called.");

                ReadThrottlingModeFromConfig();
                // Restores normal priority immediately; with tempEnabled false, later ThrottleIo
                // calls keep it normal.
                SetPriorityIfNeeded(ProcessPriority.Normal);
                tempEnabled = false;
            }
        }

        private void SetPriorityIfNeeded(ProcessPriority priority)
        {
            // Disabled mode always ends at normal priority, so a stale low setting is undone.
            if(Mode == ThrottlingMode.Disabled) { priority = ProcessPriority.Normal; }

            if (priority == lastPriority)
            {
                return;
            }

            T.Self.GetDesktopStatistics().UpdateThrottleState(priority == ProcessPriority.Low);

            SetProcessPriorityClass(priority);

            if (useIoPriorities)
            {
                // Background mode is applied on top of the priority class, and only when I/O
                // priorities are in use.
                SetProcessBackgroundMode(priority);    
            }

            lastPriority = priority;
        }


        private static void SetProcessBackgroundMode(ProcessPriority priority)
        {    
            Win32Defs.Win32PriorityClass priorityClass = 
                (priority == ProcessPriority.Low) ? Win32Defs.Win32PriorityClass.PROCESS_MODE_BACKGROUND_BEGIN: 
                Win32Defs.Win32PriorityClass.PROCESS_MODE_BACKGROUND_END;

            logger.InfoFormat("Setting background mode: " + priorityClass);

            T.Self.GetWin32Api().SetPriorityClassForThisProcess(priorityClass);
        }

        private static void SetProcessPriorityClass(ProcessPriority priority)
        {
            Win32Defs.Win32PriorityClass priorityClass = (priority == ProcessPriority.Low) ?
                Win32Defs.Win32PriorityClass.BELOW_NORMAL_PRIORITY_CLASS : 
                Win32Defs.Win32PriorityClass.NORMAL_PRIORITY_CLASS;

            logger.InfoFormat("Setting process priority to " + priorityClass);

            T.Self.GetWin32Api().SetPriorityClassForThisProcess(priorityClass);
        }

        private void UnsafeThrottleIo()
        {
            if (NeedsThrottling())
            {
                SetPriorityIfNeeded(ProcessPriority.Low);
                ForceSleepIfNeeded();
            }
            else
            {
                SetPriorityIfNeeded(ProcessPriority.Normal);
            }
        }

        private bool NeedsThrottlingConsideringMotionDetector()
        {
            return T.Self.GetMotionDetector().IsActive() && NeedsThrottlingWithoutConsideringMotionDetector();
        }

        private bool NeedsThrottlingWithoutConsideringMotionDetector()
        {
            // Disable or a reference machine stops throttling in every mode.
            return tempEnabled && !IsReferenceMachine();
        }

        private bool NeedsThrottling()
        {
            switch(Mode)
            {
            case ThrottlingMode.OnUserActivity:
                return NeedsThrottlingConsideringMotionDetector();
            case ThrottlingMode.AlwaysEnabledOnUpload:
                return NeedsThrottlingAlwaysEnabledOnUpload();
            case ThrottlingMode.Disabled:
            default:
                return false;
            }
        }

        private bool NeedsThrottlingAlwaysEnabledOnUpload()
        {
            // During an upload, throttling ignores user activity; otherwise this mode behaves like
            // OnUserActivity.
            if (isInUploadingState)
            {
                return NeedsThrottlingWithoutConsideringMotionDetector();
            }

            return NeedsThrottlingConsideringMotionDetector();
        }

        private bool IsReferenceMachine()
        {
            IContainer container = T.Self.UnsafeGetContainer();
            if (container == null)
            {
                // With no container, the machine is not treated as the reference machine.
                return false;
            }

            return container.ServerCvd.Reference;
        }

        private long UtcNow()
        {
            return T.Self.UtcNow().Ticks;
        }

        private void ForceSleepIfNeeded()
        {
            if (useIoPriorities)
            {
                return;
            }

            long sleepUtc = UtcNow();

            long awakeTime = sleepUtc - lastSleepUtc;

            // With 500 ms awake and 100 ms sleep, calls within 500 ms of the last wake pass
            // straight through, and the first call after that sleeps 100 ms.
            if (awakeTime >= AwakeTimeUtc)
            {
                T.Self.Sleep(SleepTimeMs);
                // Read again after sleeping so the sleep itself does not count as awake time.
                lastSleepUtc = UtcNow();
            }
        }
    }
}
