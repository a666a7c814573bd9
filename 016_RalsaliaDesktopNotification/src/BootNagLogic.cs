using System.Threading;
using Ralsalia.Common.Logger;

namespace Ralsalia.Desktop.Notification
{
    /// <summary>
    /// Asks the user about a restart the service needs. With a timeout the question counts down
    /// bootNagTimeoutInSeconds and blocks the caller until the user answers or time runs out (no
    /// answer means restart); without one it only tells the user and returns at once.
    /// </summary>
    public class BootNagLogic
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(BootNagLogic));
        private static readonly object answerLock = new object();
        private static bool pending;
        private static bool? restartNow;

        public static void Go(RebootRequestType requestType, bool showTimeout, out bool cancelled)
        {
            logger.InfoFormat("Announcing reboot {0} (timeout {1})", requestType, showTimeout);
            IBootNagGui gui = T.Self.GetBootNagGui();
            int timeoutSeconds = T.Self.GetConfiguration().GetConfigInt("bootNagTimeoutInSeconds");
            lock (answerLock)
            {
                pending = true;
                restartNow = null;
            }

            gui.SetRebootRequestType(requestType, showTimeout);
            gui.ShowGui(showTimeout, (uint)timeoutSeconds);
            cancelled = false;
            if (!showTimeout)
            {
                return;
            }

            for (int seconds = timeoutSeconds; seconds > 0; seconds--)
            {
                lock (answerLock)
                {
                    if (restartNow.HasValue)
                    {
                        break;
                    }

                    Monitor.Wait(answerLock, Constants.SEC);
                    if (restartNow.HasValue)
                    {
                        break;
                    }
                }

                gui.UpdateProgress(seconds - 1);
            }

            lock (answerLock)
            {
                cancelled = restartNow == false;
                pending = false;
            }

            gui.HideGui();
            logger.InfoFormat("Reboot announcement {0} answered: cancelled={1}", requestType, cancelled);
        }

        /// <summary>
        /// The user's answer: restart now, or later (cancel).
        /// </summary>
        public static void Answer(bool restart)
        {
            lock (answerLock)
            {
                restartNow = restart;
                Monitor.PulseAll(answerLock);
            }
        }

        /// <summary>
        /// The service withdrew its request: the question goes away as if the user said later.
        /// </summary>
        public static void Cancel()
        {
            Answer(false);
            T.Self.GetBootNagGui().HideGui();
        }

        /// <summary>
        /// Shows the question again if one is waiting for an answer but its window was closed.
        /// </summary>
        public static bool ShowNagIfNeeded()
        {
            lock (answerLock)
            {
                if (!pending)
                {
                    return false;
                }
            }

            IBootNagGui gui = T.Self.GetBootNagGui();
            if (!gui.IsVisible)
            {
                gui.ShowGui(true, (uint)T.Self.GetConfiguration().GetConfigInt("bootNagTimeoutInSeconds"));
            }

            return true;
        }
    }
}
