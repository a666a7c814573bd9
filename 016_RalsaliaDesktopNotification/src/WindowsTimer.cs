using System;
using System.Windows.Forms;

namespace Ralsalia.Desktop.Notification
{
    /// <summary>
    /// Repeating timers that tick on the thread that created them (the GUI thread).
    /// </summary>
    public class WindowsTimer
    {
        public static Timer SetTimer(int interval, Action<object, EventArgs> action)
        {
            var timer = new Timer { Interval = interval };
            timer.Tick += (sender, e) => action(sender, e);
            timer.Start();
            return timer;
        }

        public static void CancelTimer(Timer timer)
        {
            if (timer == null)
            {
                return;
            }

            timer.Stop();
            timer.Dispose();
        }
    }
}
