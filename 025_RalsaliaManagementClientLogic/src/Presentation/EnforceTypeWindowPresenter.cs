/*
 * Wraps a dialog that shows an enforce-type message and reports the user's choice. Show opens it
 * and returns whether it was confirmed, and MCleanup passes through the window's flag.
 */
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Wizards;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public class EnforceTypeWindowPresenter : AbstractPresenter, IEnforceTypeWindowPresenter
    {
        private readonly IEnforceTypeWindow enforceTypeWindow;
        private readonly IManagementApi api;

        public EnforceTypeWindowPresenter(string serverIP, IManagementSnapin snapin, IEnforceTypeWindow enforceTypeWindow)
            : base(serverIP, snapin)
        {
            this.enforceTypeWindow = enforceTypeWindow;
            api = snapin.ManagementApi(serverIP);
        }

        public string EnforceTypeMessage
        {
            set { this.enforceTypeWindow.EnforceTypeMessage = value; }
        }

        public bool Show()
        {
            // A null dialog result is treated as not confirmed and returns false.
            var showResult = this.snapin.ShowDialog(enforceTypeWindow);
            if (showResult == true)
            {
                return true;
            }
            return false;
        }

        public bool MCleanup
        {
            get { return enforceTypeWindow.MCleanup;}
        }
    }
}
