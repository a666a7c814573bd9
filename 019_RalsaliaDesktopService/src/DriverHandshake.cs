/*
 * Static helpers for talking to a driver through a hint pipe. Each one creates a fresh pipe,
 * connects to "\MirageNewHintPort", sends a single message and disposes the pipe when its using
 * block ends. No connection is kept between calls.
 */
namespace Ralsalia.Desktop.Service
{
    public class DriverHandshake
    {
        public static void AnnouncePrimaryPid()
        {
            using (IHintPipe pipe = T.Self.CreateHintPipe())
            {
                pipe.Connect("\\MirageNewHintPort");
                pipe.AnnouncePrimaryPid();
            }
        }

        public static void AnnounceLsassPid()
        {
            using (IHintPipe pipe = T.Self.CreateHintPipe())
            {
                pipe.Connect("\\MirageNewHintPort");
                // The LSASS process id is looked up at call time and sent with the message.
                pipe.AnnounceLsassPid(T.Self.GetLsassProcessId());
            }
        }

        /// <summary>
        /// Sends the caller-supplied process id as the secondary pid.
        /// </summary>
        public static void AnnounceSecondaryPid(int pid)
        {            
            using (IHintPipe pipe = T.Self.CreateHintPipe())
            {        
                pipe.Connect("\\MirageNewHintPort");
                pipe.AnnounceSecondaryPid(pid);
            }
        }

        public static void AnnounceServiceStarted()
        {            
            using (IHintPipe pipe = T.Self.CreateHintPipe())
            {
                pipe.Connect("\\MirageNewHintPort");
                pipe.AnnounceServiceStarted();
            }
        }

        public static void UnlockDataDirectory()
        {
            using (IHintPipe pipe = T.Self.CreateHintPipe())
            {
                pipe.Connect("\\MirageNewHintPort");
                pipe.UnlockDataDirectory();
            }
        }

        /// <summary>
        /// Sends StopCollecting, which ends hint collection.
        /// </summary>
        public static void StopHintScan()
        {
            using (IHintPipe pipe = T.Self.CreateHintPipe())
            {
                pipe.Connect("\\MirageNewHintPort");
                pipe.StopCollecting();
            }
        }
    }
}
