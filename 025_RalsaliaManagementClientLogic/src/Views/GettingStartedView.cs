/*
 * Shows a getting-started page in a browser control hosted by the tree node. OnInitialize gives
 * the control an online address taken from the gettingStartedUrl config value, when that value is
 * set. It also gives an offline HTML file beside this assembly. It returns no presenter, and
 * OnShow forwards to the control.
 */
using System;
using Management.ClientCommon;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Ralsalia.Common.ConfigEnvironments;

namespace Ralsalia.Management.ClientLogic.Views
{
    public class GettingStartedView : ManagementView, ITreeNodeView
    {
        private IBrowserControl gettingStartedControl;
        private ITreeNodeViewEnvironment viewEnvironment;

        public override IPresenter OnInitialize()
        {
            gettingStartedControl = (IBrowserControl)((IManagementViewEnvironment)ViewEnvironment).ContainerControl;

            string onlineUrl = ConfigEnvironment.GetConfigString("gettingStartedUrl");
            // A missing config value leaves the online target null.
            Uri onlineUri = onlineUrl != null ? new Uri(onlineUrl) : null;

            string dllDir = GetDllDir();
            Uri offlineUri = new Uri(dllDir + "\\GettingStartedOffline.html");

            gettingStartedControl.SetTargets(onlineUri, offlineUri);

            return null;
        }

        public override void OnShow()
        {
            gettingStartedControl.OnShow();
        }

        /// <summary>
        /// Cuts the assembly location at its last backslash, so dir\lib.dll gives dir. It returns
        /// null when there is no location.
        /// </summary>
        private static string GetDllDir()
        {
            var assembly = System.Reflection.Assembly.GetAssembly(typeof(GettingStartedView));
            string loc = assembly.Location;
            if (loc != null)
            {
                return loc.Substring(0, loc.LastIndexOf('\\'));
            }
            return null;
        }

        /// <summary>
        /// Closing only raises the closing notification, since this view added no subscriptions.
        /// </summary>
        public override void Close()
        {
            InvokeClosing();
        }

        public ITreeNodeViewEnvironment ViewEnvironment
        {
            get { return viewEnvironment; }
            set
            {
                viewEnvironment = value;
                // ReSharper disable once RedundantBaseQualifier
                base.ViewEnvironment = value;
            }
        }
    }
}
