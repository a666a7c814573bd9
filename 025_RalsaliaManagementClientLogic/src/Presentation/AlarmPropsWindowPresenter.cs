/*
 * Shows the properties of one alarm in a dialog, starting a background load of that alarm as soon
 * as the presenter is built.
 */
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Windows;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public class AlarmPropsWindowPresenter : AbstractPresenter, IShowAlarmWindowPresenter
    {

        private readonly IManagementApi api;
        private readonly IManagementWindow window;
        private AlarmInfo alarm;
        private PvdId pvdId;

        public AlarmPropsWindowPresenter(string serverIP, IManagementSnapin snapin, IManagementApi api, IManagementWindow window, PvdId pvdId)
            : base(serverIP, snapin)
        {
            this.api = api;
            this.window = window;
            this.pvdId = pvdId;

            ApiDataFetch();
        }

        public void Show()
        {
            snapin.ShowDialog(window);
        }

        private void ApiDataFetch()
        {
            // The window passed in must also implement IAlarmPropsWindow, or the foreground cast
            // throws. Show can open the dialog before the fetch ends, and the alarm is filled in
            // once it completes.
            ASyncInvoke(() =>
                        alarm = api.GetAlarm(pvdId),
                        () => ((IAlarmPropsWindow)window).SetAlarmInfo(alarm));
        }
    }
}
