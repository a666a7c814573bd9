/*
 * Presents the server configuration window from the form factory as an initialization dialog,
 * showing it through the snapin. ServerIP is read from the inner window, so its value reflects
 * what was entered there. ShowDialog casts the snapin to IManagementConsole; if the snapin does
 * not implement that interface, the cast throws InvalidCastException.
 */
using System.ComponentModel;
using System.Windows;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Windows;
using Management.ClientCommon.Controls;

namespace Ralsalia.Management.ClientLogic.Views
{
    public class InitializationWizardProxy : IInitializationWindow, IManagementWindow
    {
        private readonly IManagementSnapin snapIn;
        /// <summary>
        /// The inner window is created once in the constructor and exposed publicly as a read-only
        /// field.
        /// </summary>
        public readonly IInitializationWindow window;

        public InitializationWizardProxy(IManagementSnapin snapIn)
        {
            this.snapIn = snapIn;
            window = ClientEnvironment.FormFactory.CreateServerConfigurationWindow();
        }

        #region IInitializationWindow Members

        public string ServerIP
        {
            get { return window.ServerIP; }
        }

        public bool? ShowDialog()
        {
            return ((IManagementConsole)snapIn).ShowDialog(window);
        }

        #endregion

        #region IManagementWindow Members

        public void Close()
        {

        }

        public event CancelEventHandler Closing;

        void InvokeClosing(CancelEventArgs e)
        {
            var handler = Closing;
            if (handler != null)
                handler(this, e);
        }

        #endregion
    }
}
