/*
 * Wakes a container and shows a modal wait window until the container reports characteristics
 * newer than the ones seen before the wakeup, or until the wait is cancelled. SetContainerId must
 * come first, because it records the baseline update time and Show throws without it. Show
 * requests the wakeup, and when that completes a polling loop starts that queues itself again
 * until it closes the window.
 */
using System;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Windows;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public class DeviceWakeupAndWaitPresenter : AbstractPresenter, IDeviceWakeupAndWaitPresenter
    {
        /// <summary>
        /// Container info is fetched again only after more than 5 s have passed since the last
        /// fetch. Between fetches, each round sleeps 2 s in the background.
        /// </summary>
        private const int RefreshPollTimeMs = 5 * 1000; // 5s
        private const int RefreshSleepTimeMs = 2 * 1000; // 2s

        private bool waitForDeviceWakeupCancelled;
        private DateTime timeStampBeforeCharacteristicsUpdate;

        readonly IManagementApi api;
        private IWaitForClientRefreshWindow waitWindow;
        private ContainerId containerId;

        public DeviceWakeupAndWaitPresenter(string serverIp, IManagementSnapin snapin, IManagementApi api)
            : base(serverIp, snapin)
        {
            this.api = api;
        }

        public void SetContainerId(ContainerId currentContainerId)
        {
            containerId = currentContainerId;
            var timeStamp = DateTime.MinValue;
            ASyncInvoke(() =>
                {
                    var information = api.GetContainerInfo(containerId).CharacteristicsUpdateTime;
                    // Both the baseline and every polled value are compared in local time.
                    timeStamp = information.ToLocalTime();
                },
                () => timeStampBeforeCharacteristicsUpdate = timeStamp);

        }

        public void Show(IManagementWindow owner)
        {
            if (containerId == null)
            {
                throw new Exception("expected call to SetContainerId before call to Show");
            }
            // The loop started here closes waitWindow, which is created on the next line before
            // the modal dialog blocks.
            WakeupPendingDeviceAndWaitForUpdates();

            waitWindow = ClientEnvironment.FormFactory.CreateWaitForClientRefreshWindow(owner);
            waitWindow.ShowDialog();

            waitForDeviceWakeupCancelled = waitWindow.IsCancelled;
        }

        private void Run(DateTime lastGetContainerInfoCall)
        {
            ContainerInfo currentContainerInfo = null;
            ASyncInvoke(() =>
                            {
                                // Example: a fetch at T that shows no newer update is followed by
                                // sleeps ending near T+2 and T+4. The next fetch comes once more
                                // than 5 s have passed, near T+6.
                                if (lastGetContainerInfoCall == DateTime.MinValue ||
                                    DateTime.Now - lastGetContainerInfoCall > TimeSpan.FromMilliseconds(RefreshPollTimeMs))
                                {
                                    currentContainerInfo = api.GetContainerInfo(containerId);
                                    // Assigning the parameter inside the lambda carries the last
                                    // fetch time to the foreground step, which passes it to the
                                    // next round.
                                    lastGetContainerInfoCall = DateTime.Now;
                                }
                                else
                                {
                                    System.Threading.Thread.Sleep(RefreshSleepTimeMs);
                                }
                            },
                        () =>
                            {
                                if (waitForDeviceWakeupCancelled || (currentContainerInfo != null &&
                                    currentContainerInfo.CharacteristicsUpdateTime.ToLocalTime() > timeStampBeforeCharacteristicsUpdate))
                                {
                                    if (currentContainerInfo != null)
                                    {
                                        // Moving the baseline to the newest time seen means a
                                        // later Show waits for an update after this one.
                                        timeStampBeforeCharacteristicsUpdate = currentContainerInfo.CharacteristicsUpdateTime.ToLocalTime();
                                    }

                                    waitWindow.Close();
                                }
                                else
                                    Run(lastGetContainerInfoCall);
                            });
        }

        private void WakeupPendingDeviceAndWaitForUpdates()
        {
            waitForDeviceWakeupCancelled = false;

            ASyncInvoke(() => api.WakeupContainer(new[] { containerId }, false),
                                    () => Run(DateTime.MinValue));

        }
    }
}
