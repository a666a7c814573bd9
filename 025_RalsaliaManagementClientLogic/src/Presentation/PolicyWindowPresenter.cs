/*
 * Drives a policy dialog. Show reports whether the dialog was accepted. A commit from the window
 * is passed on to Commit subscribers and then closes the presenter, which closes the window,
 * unhooks its events and raises Closing. Export writes the policy as XML to a file and logs any
 * failure instead of throwing.
 */
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Windows;
using System;
using System.IO;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public class PolicyWindowPresenter : AbstractPresenter, IPolicyWindowPresenter
    {
        protected static readonly ILogger logger = LogFactory.GetLogger(typeof (PolicyWindowPresenter));
        private readonly IPolicyWindow policyWindow;
        public event Action<IPolicyWindowPresenter, PolicyInfo> Commit;
        public event Action Closing;

        public PolicyWindowPresenter(String serverIP, IManagementSnapin snapin, IPolicyWindow policyWindow)
            : base(serverIP, snapin)
        {
            this.policyWindow = policyWindow;
            policyWindow.OnCommit += OnCommit;
            policyWindow.OnExportPolicy += OnExportPolicy;
        }

        public bool Show()
        {
            var dialogResult = Snapin.ShowDialog(policyWindow);
            // A null dialog result counts as not accepted.
            return dialogResult != null && dialogResult.Value;
        }

        public void InvokeClosing()
        {
            // Copying the event to a local first means an unsubscribe between the null check and
            // the call cannot leave a null to invoke.
            Action handler = Closing;
            if (handler != null) handler();
        }

        public override void Close()
        {
            policyWindow.Close();
            policyWindow.OnCommit -= OnCommit;
            policyWindow.OnExportPolicy -= OnExportPolicy;
            InvokeClosing();
        }

        public string Error
        {
            set { policyWindow.ErrorMessage = value; }
        }

        private void OnCommit(PolicyInfo info)
        {
            // Commit handlers run before Close, while the window is still open and its values can
            // still be read.
            Action<IPolicyWindowPresenter, PolicyInfo> handler = Commit;
            if (handler != null)
            {
                handler(this, info);
            }
            Close();
        }

        /// <summary>
        /// Any exception, including a bad path or a serialization error, is logged and not passed
        /// to the caller.
        /// </summary>
        private static void OnExportPolicy(DesktopPolicy policy, String fileName)
        {
            try
            {
                using (TextWriter writer = new StreamWriter(fileName))
                {
                    XmlUtils.XmlSerializeObject(policy, writer);
                    writer.Close();
                }
            }
            catch (Exception e)
            {
                logger.Error("Unable to save policy",e);
            }
        }

        public string PolicyName { get { return policyWindow.PolicyName; } }
        public string PolicyDescription { get { return policyWindow.PolicyDescription; } }
        public DesktopPolicy PolicyUserContent { get { return policyWindow.PolicyUserContent; } }
        public bool UpdateContent { get { return policyWindow.UpdateContent; } }

        /// <summary>
        /// Built from the id and version the window holds at the time of the call.
        /// </summary>
        public PolicyIdentifier GetNewPolicyIdentifier()
        {
            var version = policyWindow.PolicyVersion;
            var id = policyWindow.PolicyId;
            return new PolicyIdentifier(id, version);
        }
    }
}
