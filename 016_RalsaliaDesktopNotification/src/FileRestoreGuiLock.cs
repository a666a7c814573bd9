namespace Ralsalia.Desktop.Notification
{
    /// <summary>
    /// Lets one file-restore session (recycle bin or single file) run at a time in this process.
    /// </summary>
    public class FileRestoreGuiLock
    {
        private static readonly object guard = new object();
        private static bool locked;

        /// <summary>
        /// True when the lock was free and is now taken.
        /// </summary>
        public static bool AttemptLock()
        {
            lock (guard)
            {
                if (locked)
                {
                    return false;
                }

                locked = true;
                return true;
            }
        }

        public static void ReleaseLock()
        {
            lock (guard)
            {
                locked = false;
            }
        }
    }
}
