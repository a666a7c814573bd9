/*
 * Wraps System.Threading.Timer as a one-shot timer: Timeout.Infinite as the period makes the
 * callback run once after interval ms, and CancelTimer stops a pending run and ignores null.
 */
using System;
using System.Threading;

namespace Ralsalia.Desktop.Service
{
    public class TimerKeeper
    {
        public static Timer SetTimer(int interval, Action callback)
        {
            TimerCallback timerCallback = param => callback();

            return new Timer(timerCallback, null, interval, Timeout.Infinite);
        }

        public static void CancelTimer(Timer timer)
        {
            if (timer == null)
            {
                return;
            }

            timer.Change(Timeout.Infinite, Timeout.Infinite);
        }
    }
}
