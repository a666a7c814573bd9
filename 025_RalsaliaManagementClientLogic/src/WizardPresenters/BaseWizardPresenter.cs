/*
 * Provides the shared base for wizard presenters. The constructor wires the wizard's Committing
 * event to the abstract CommitWizard, and Close unwires it. AfterWizard lets callers react once a
 * subclass reports that its work is finished. Helpers set a page's status from a list view's
 * selection, format container names for display, and turn known server fault codes into error
 * dialogs. Show opens the wizard modally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Text;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Management.ClientCommon.Windows;
using Management.ClientCommon.Wizards;
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.WizardPresenters
{
    public abstract class BaseWizardPresenter : AbstractPresenter, IWizardPresenter
    {
        readonly IWizardWindow wizard;

        /// <summary>
        /// Raised only when a subclass calls OnAfterWizard, for example after its commit work
        /// completes.
        /// </summary>
        public event Action AfterWizard;

        protected void OnAfterWizard()
        {
            if (AfterWizard != null)
                AfterWizard.Invoke();
        }

        protected BaseWizardPresenter(string serverIp,
            IManagementSnapin snapin,
            IWizardWindow wizard)
            : base(serverIp, snapin)
        {
            this.wizard = wizard;
            // Every commit from the wizard goes to the subclass's CommitWizard until Close
            // detaches it.
            wizard.Committing += CommitWizard;
        }

        public override void Close()
        {
            wizard.Committing -= CommitWizard;
            base.Close();
        }

        protected abstract void CommitWizard();

        /// <summary>
        /// A selection counts as present only when the list is non-null, non-empty, and its first
        /// item is not null. Without a selection the page is marked Error, including when listView
        /// itself is null.
        /// </summary>
        protected void InitListPage<T>(IWizardPage page, IListView<T> listView, string desc)
            where T : class
        {
            if (listView != null)
            {
                var domainObjs = listView.GetSelectedDomainObjects();
                if (domainObjs != null && domainObjs.Count > 0 && domainObjs[0] != null)
                {
                    wizard.ValidatePage(WizardStatus.OK, page, desc);
                    return;
                }
            }

            wizard.ValidatePage(WizardStatus.Error, page, desc);
        }

        /// <summary>
        /// Always validates the wizard's ILayerSelectionPage, whatever page is current. When
        /// topRadioEnabled is true the page is OK even with nothing selected, and otherwise an
        /// empty selection gives None rather than Error.
        /// </summary>
        protected void InitListPage<T>(IListView<T> listView, string desc, bool topRadioEnabled)
            where T : class
        {
            var domainObjs = listView.GetSelectedDomainObjects(); 
            var status = ((topRadioEnabled || 
                (domainObjs != null) && (domainObjs.Count > 0) && (domainObjs[0] != null))) ?
                WizardStatus.OK : WizardStatus.None;

            wizard.ValidatePage(status, wizard.GetPage<ILayerSelectionPage>(), desc);
        }

        /// <summary>
        /// Uses the same selection test as InitListPage but marks an empty selection None instead
        /// of Error. A page that started in Error therefore becomes neutral once the selection
        /// changes to empty.
        /// </summary>
        protected void SelectionChangedListPage<T>(IWizardPage page, IListView<T> listView, string desc)
            where T : class
        {
            if (listView != null)
            {
                var domainObjs = listView.GetSelectedDomainObjects();
                if (domainObjs != null && domainObjs.Count > 0 && domainObjs[0] != null)
                {
                    wizard.ValidatePage(WizardStatus.OK, page, desc);
                    return;
                }
            }

            wizard.ValidatePage(WizardStatus.None, page, desc);
        }

        protected static List<ContainerId> GetIds(IEnumerable<ContainerInfo> infos)
        {
            return infos.Select(containerInfo => containerInfo.ContainerId).ToList();
        }

        /// <summary>
        /// Strings of up to 50 characters are returned unchanged. Longer ones keep their first 49
        /// characters plus "...", so a 60-character string becomes 52 characters. A null input
        /// gives an empty string.
        /// </summary>
        protected static string ShortenString(string str)
        {
            if (str == null) return string.Empty;

            if (str.Length > 50)
            {
                str = str.Substring(0, 49);
                str += "...";
            }
            return str;
        }

        /// <summary>
        /// Joins machine names with ", ", for example "A, B, C". A null or empty list gives an
        /// empty string.
        /// </summary>
        protected static string ToString(IList<ContainerInfo> containerInfos)
        {
            if (containerInfos == null || containerInfos.Count == 0)
            {
                return "";
            }

            var sb = new StringBuilder();
            sb.Append(containerInfos[0].MachineName);
            for (int i = 1; i < containerInfos.Count; i++)
            {
                sb.Append(", ");
                sb.Append(containerInfos[i].MachineName);
            }
            return sb.ToString();                
        }

        protected void HandleKnownException(Exception e)
        {
            // Anything other than a management server fault is rethrown. Each known minor code
            // shows its own error dialog, and any unlisted code is rethrown as the fault.
            var faultException = e as FaultException<ManagementServerFaultCode>;
            if (faultException == null)
            {
                throw e;
            }

            var errorCode = faultException.Detail.MinorCode;
            if (errorCode == ServerEventMinorCode.ASSIGN_CVD_IN_PROGRESS)
            {
                snapin.ShowErrorDialog(ManagementStrings.PriorAssignmentIsAlreadyInProgress(), ManagementStrings.AssignError());
            }
            else if (errorCode == ServerEventMinorCode.CVD_EMPTY)
            {
                snapin.ShowErrorDialog(ManagementStrings.CvdHasNotCompletedEndpointCentralization(), ManagementStrings.AssignError());
            }
            else if (errorCode == ServerEventMinorCode.CVD_LICENSE_CAPACITY_NUM_OBSOLETE)
            {
                snapin.ShowErrorDialog(ManagementStrings.LicenseCapacityReached(), ManagementStrings.AssignError());
            }
            else if (errorCode == ServerEventMinorCode.CAPTURE_IN_PROGRESS)
            {
                snapin.ShowErrorDialog(ManagementStrings.LayerCaptureIsAlreadyInProgress(), ManagementStrings.ErrorCapturingLayer());
            }
            else if (errorCode == ServerEventMinorCode.BI_ASSIGNMENT_BLOCKED)
            {
                snapin.ShowErrorDialog(GetErrString(faultException), ManagementStrings.AssignError());
            }
            else if (errorCode == ServerEventMinorCode.NONE)
            {
                // NONE is not an error, so no dialog is shown.
                return;
            }
            else
            {
                throw faultException;
            }
        }

        /// <summary>
        /// Number of values defined in OSVersion, found by reflection when the type is initialized.
        /// </summary>
        protected static readonly int PossibleOsCount = Enum.GetValues(typeof(OSVersion)).Length;

        public virtual bool Show()
        {
            var result = Snapin.ShowDialog(wizard);
            // True only when the dialog result is true. Both false and a null result give false.
            return result.GetValueOrDefault() && result.HasValue;
        }
    }
}
