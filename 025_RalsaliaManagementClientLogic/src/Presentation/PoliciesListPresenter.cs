/*
 * Drives the policy list view. The constructor subscribes to the view's add, show, edit, remove
 * and upgrade events, and Close unsubscribes them. Each action passes a server call through
 * IManagementApi to ASyncInvoke, stores the results in locals, and a continuation then opens a
 * policy window presenter or rebuilds the list. Add and edit windows report back through their
 * Commit event, which goes to OnAddNewPolicyCommit or OnEditPolicyClick. Those send the changes to
 * the server, then close the window on success or put a server fault's text into its Error. The
 * add, edit and show flows all store their window in the policyWindowPresenter field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Windows;
using System.Windows.Forms;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Views;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public class PoliciesListPresenter : SimpleListPresenter<PolicyInfo>
    {
        private readonly IManagementApi api;
        private readonly IPolicyListView policyListView;
        /// <summary>
        /// Holds the policy window opened last by the add or edit flow; the Closing handler from
        /// PolicyWindowPresenterClosing clears it when that window closes, and the read-only window
        /// from ShowPolicy reuses the field without hooking Closing.
        /// </summary>
        private IPolicyWindowPresenter policyWindowPresenter;



        /// <summary>
        /// Keeps the view both as the base's view and as IPolicyListView so the policy-specific
        /// events can be hooked here; each of the five handlers hooked here is unhooked again in
        /// Close.
        /// </summary>
        public PoliciesListPresenter(IPolicyListView policyListView, IManagementApi api, IPagingModel<PolicyInfo> pagingModel, Timer timer) :base(policyListView, pagingModel,timer)
        {
            this.api = api;
            this.policyListView = policyListView;
            policyListView.AddPolicyAction += AddNewPolicy;
            policyListView.ShowPolicyAction += ShowPolicy;
            policyListView.EditInfoAction += EditPolicy;
            policyListView.RemoveAction += RemovePolicy;
            policyListView.UpgradeAction += UpgradePolicy;
        }

        /// <summary>
        /// Removes the same five handlers the constructor added so the view no longer calls into
        /// this presenter, and only then lets the base close.
        /// </summary>
        public override void Close()
        {
            policyListView.AddPolicyAction -= AddNewPolicy;
            policyListView.ShowPolicyAction -= ShowPolicy;
            policyListView.EditInfoAction -= EditPolicy;
            policyListView.RemoveAction -= RemovePolicy;
            policyListView.UpgradeAction -= UpgradePolicy;
            base.Close();
        }

        /// <summary>
        /// Upgrades one policy in stages. It asks the server for that policy's versions, stops with
        /// an error when there are none, and asks the user to confirm. It may ask a second
        /// confirmation, then runs the upgrade under a progress action and rebuilds the list.
        /// </summary>
        private void UpgradePolicy(IList<PolicyInfo> arg1, bool includeReference)
        {
            // Takes index 0 of the view's selection, so at least one policy must be selected when
            // the upgrade action fires.
            var policyInfo = policyListView.GetSelectedDomainObjects()[0];
            IList<PolicyInfo> policyInfos = null;

            ASyncInvoke(
                () => policyInfos = api.GetPolicyVersions(policyInfo.PolicyIdentifier.ID, policyInfo.PolicyIdentifier.Version),
                () =>
                {
                    // An empty version list ends the whole flow with the no-updates error dialog,
                    // before any confirmation is asked.
                    if (policyInfos.Count == 0)
                    {
                        Snapin.ShowErrorDialog(ManagementStrings.NoUpdatesRequired(), ManagementStrings.UpgradeCvdPolicy());
                        return;
                    }

                    if (!policyListView.ShowConfirmUpgradeMessage())
                        return;

                    // A second confirmation is needed only when the selected policy is for image
                    // management only and at least one returned version is not; declining it ends
                    // the flow. Example: selected ImageManagementOnly true, versions [true, false]
                    // gives the extra prompt, while versions [true] do not.
                    if (policyInfo.ImageManagementOnly)
                    { 
                        if (policyInfos.Any(x => !x.ImageManagementOnly) &&
                            !snapin.ShowConfirmActionMessage(ManagementStrings.YouAreGoingToAssignCvdPolicyForImageManagementOnly(),
                                ManagementStrings.AssignCvdPolicy()))
                            return;
                    }
                    // On success the list is rebuilt; in the error handler a
                    // ManagementServerFaultCode fault is shown as an info dialog, and any other
                    // exception is rethrown.
                    ASyncInvoke(InProgressAction(
                    () => RunUpgradePolicy(policyInfo, includeReference), ManagementStrings.UpdateCvdsWithThisPolicyVersion()),
                        RebuildView, (e) =>
                        {
                            var fault = e as FaultException<ManagementServerFaultCode>;
                            if (fault != null)
                            {
                                Snapin.ShowInfoDialog(GetErrString(e), ManagementStrings.UpgradeCvdPolicy());
                                return;
                            }
                            throw e;
                        });
                });

        }

        /// <summary>
        /// Sends the selected policy's full identifier, ID and version, together with the
        /// includeReference flag taken straight from the view's UpgradeAction.
        /// </summary>
        protected void RunUpgradePolicy(PolicyInfo policyInfo, bool includeReference)
        {

            api.UpgradePolicy(policyInfo.PolicyIdentifier, includeReference);
        }

        /// <summary>
        /// Loads three values in the first delegate: the latest version for this policy ID, the
        /// factory content and this policy's content. It then opens an Edit-mode window with them,
        /// routing Commit to OnEditPolicyClick and Closing to a handler that later removes both.
        /// </summary>
        private void EditPolicy(PolicyInfo policyInfo) 
        {
            ImageVersion latestVersion = null;
            DesktopPolicy policyContent = null;
            DesktopPolicy factoryPolicy = null;
            ASyncInvoke(
                () => 
                {
                    latestVersion = GetLatestVersion(policyInfo);
                    factoryPolicy = GetFactoryPolicyContent();
                    policyContent = GetPolicyContent(policyInfo);
                },
                () =>
                {
                    // Overwrites the field with the new window; a window opened earlier keeps its
                    // own Closing handler, which clears the field only if the field still points
                    // at that earlier window.
                    policyWindowPresenter = ClientEnvironment.CreatePolicyWindowPresenter(snapin, serverIP, policyInfo,
                                                                                          policyContent, factoryPolicy,
                                                                                          latestVersion, PolicyWindowMode.Edit);
                    policyWindowPresenter.Commit += OnEditPolicyClick;
                    policyWindowPresenter.Closing += PolicyWindowPresenterClosing(policyWindowPresenter);
                    policyWindowPresenter.Show();
                });
        }

        /// <summary>
        /// Returns the Closing handler of the given window: it unhooks the commit and closing
        /// handlers from that window and clears the field if it still holds that window, so a
        /// closed window does not receive a later commit.
        /// </summary>
        private Action PolicyWindowPresenterClosing(IPolicyWindowPresenter presenter)
        {
            // Declared as null first so the lambda can refer to its own delegate instance and
            // remove exactly that instance from Closing.
            Action closing = null;
            closing = () =>
                          {
                              presenter.Commit -= OnEditPolicyClick;
                              // Both commit handlers are removed whatever the window's mode;
                              // removing a delegate that was never added has no effect, so one
                              // handler serves add and edit windows alike.
                              presenter.Commit -= OnAddNewPolicyCommit;
                              presenter.Closing -= closing;
                              // The identity check protects a newer window: if another window was
                              // stored after this one, closing this one leaves the field
                              // untouched.
                              if (policyWindowPresenter == presenter)
                                  policyWindowPresenter = null;
                          };
            return closing;
        }

        private ImageVersion GetLatestVersion(PolicyInfo info)
        {
            return api.GetLatestPolicyVersion(info.PolicyIdentifier.ID);
        }

        private DesktopPolicy GetPolicyContent(PolicyInfo info)
        {
            return api.GetPolicyContent(info.PolicyIdentifier);
        }

        private DesktopPolicy GetFactoryPolicyContent()
        {
            return api.GetFactoryPolicyContent();            
        }

        /// <summary>
        /// Picks the smallest change. If the window reports content changes, it saves content and
        /// then name and description. Otherwise it saves name and description only when they differ
        /// from the listed values. With no change it just closes the window. Example: content
        /// unchanged and name 'A' edited to 'B' leads to UpdatePolicyInfo; nothing changed leads
        /// straight to Close.
        /// </summary>
        public void OnEditPolicyClick(IPolicyWindowPresenter presenter, PolicyInfo policyInfo)
        {
            if (presenter.UpdateContent)
                UpdatePolicyContent(presenter);
            else if (IsPolicyInfoUpdateNeeded(presenter, policyInfo))
                UpdatePolicyInfo(presenter, policyInfo.PolicyIdentifier);
            else
                presenter.Close();
        }

        /// <summary>
        /// Name and description are read from the window before ASyncInvoke, so the server call
        /// uses the values from commit time. On success the window closes and the list is rebuilt.
        /// A server fault puts its message into Error, using an empty string when GetErrString
        /// returns null, and leaves the window open. Other exceptions are rethrown.
        /// </summary>
        private void UpdatePolicyInfo(IPolicyWindowPresenter presenter, PolicyIdentifier policyIdentifier)
        {
            var name = presenter.PolicyName;
            var description = presenter.PolicyDescription;
            ASyncInvoke(() =>
                            {
                                DoUpdatePolicyContent(policyIdentifier, name, description);
                            }, () =>
                                   {
                                       presenter.Close();
                                       RebuildView();
                                   }, e =>
                                          {
                                              if (e is FaultException<ManagementServerFaultCode>)
                                              {
                                                  string errMsg = GetErrString(e);
                                                  presenter.Error = errMsg ?? string.Empty;
                                              }
                                              else
                                                  throw e;
                                          });
        }

        private void DoUpdatePolicyContent(PolicyIdentifier identifier, string name, string description)
        {
            api.UpdatePolicyInfo(identifier, name, description);
        }

        /// <summary>
        /// Saves the edited content under the identifier the window supplies, then chains into
        /// UpdatePolicyInfo, which stores name and description and only then closes the window and
        /// rebuilds the list. A fault in the content step ends the chain there, so name and
        /// description are not sent.
        /// </summary>
        private void UpdatePolicyContent(IPolicyWindowPresenter presenter)
        {
            PolicyIdentifier policyIdentifier = presenter.GetNewPolicyIdentifier();
            DesktopPolicy desktopPolicy = presenter.PolicyUserContent;

            ASyncInvoke(() =>
                            {
                                DoUpdatePolicy(policyIdentifier, desktopPolicy);
                            }, () =>
                                   {
                                       UpdatePolicyInfo(presenter, presenter.GetNewPolicyIdentifier());
                                   }, e =>
                                          {
                                              if (e is FaultException<ManagementServerFaultCode>)
                                              {
                                                  string errMsg = GetErrString(e);
                                                  presenter.Error = errMsg ?? string.Empty;
                                              }
                                              else
                                                  throw e;
                                          });
        }

        private void DoUpdatePolicy(PolicyIdentifier identifier, DesktopPolicy desktopPolicy)
        {
            api.UpdatePolicy(identifier, desktopPolicy);
        }

        /// <summary>
        /// A null description on the listed policy is compared as an empty string, so an empty
        /// description field in the window does not count as a change; the name is compared without
        /// that normalization. Example: listed Description null, window "", same name gives false.
        /// </summary>
        private static bool IsPolicyInfoUpdateNeeded(IPolicyWindowPresenter presenter, PolicyInfo policyInfo)
        {
            string description = policyInfo.Description ?? "";
            return !StringUtils.Equals(policyInfo.Name, presenter.PolicyName) ||
                   !StringUtils.Equals(description, presenter.PolicyDescription);
        }

        /// <summary>
        /// Blocks the whole removal when any selected policy still has CVDs (NumOfCVDs not zero).
        /// One of four messages is chosen by whether all or only part of the selection is in use,
        /// and whether one or several are. Example: 3 selected with 1 in use gives the 'one of the
        /// selected' message; 2 selected with both in use gives the 'selected policies are in use'
        /// message.
        /// </summary>
        private void RemovePolicy(IList<PolicyInfo> selected)
        {
            int policiesInUse = selected.Count(policyInfo => policyInfo.NumOfCVDs != 0);
            if (policiesInUse != 0)
            {
                string errMsg;
                if (selected.Count == policiesInUse)
                    errMsg = policiesInUse == 1
                                 ? ManagementStrings.TheSelectedCvdPolicyIsInUseAndCannotBeRemoved()
                                 : ManagementStrings.TheSelectedCvdPoliciesAreInUseAndCannotBeRemoved();
                else
                    errMsg = policiesInUse == 1
                                 ? ManagementStrings.OneOfTheSelectedPoliciesIsInUseAndCannotBeRemoved()
                                 : ManagementStrings.SomeOfTheSelectedPoliciesAreInUseAndCannotBeRemoved();

                policyListView.ViewEnvironment.Snapin.ShowErrorDialog(errMsg, ManagementStrings.RemoveCvdPolicy());
                return;
            }

            // Only a selection with no policy in use reaches the confirmation; after it, every
            // selected policy goes to the server in one RemovePolicies call and the list is
            // rebuilt.
            if (!policyListView.ShowConfirmDeleteMessage(PolicyListViewActions.Remove))
                return;

            ASyncInvoke(() => api.RemovePolicies(selected),RebuildView);
        }

        /// <summary>
        /// Fetches the factory content, then opens an Add-mode window for a blank policy. The
        /// policy has an empty name and description, an identifier with only the default version
        /// set, and content from CreateEmptyDesktopPolicy. Commit goes to OnAddNewPolicyCommit, and
        /// the shared Closing handler removes it again.
        /// </summary>
        private void AddNewPolicy()
        {
            DesktopPolicy factoryPolicy = null;
            ASyncInvoke(() =>
                            {
                                return factoryPolicy = api.GetFactoryPolicyContent();
                            }, obj =>
                                   {
                            var policyInfo = new PolicyInfo
                                                 {
                                                     Name = string.Empty,
                                                     Description = string.Empty,
                                                     PolicyIdentifier = new PolicyIdentifier
                                                                            {
                                                                                Version = ImageVersion.DefaultVersion
                                                                            },
                                                 };
                            DesktopPolicy policyContent = CreateEmptyDesktopPolicy();

                            policyWindowPresenter = ClientEnvironment.CreatePolicyWindowPresenter(snapin, serverIP, policyInfo,
                                                                                                  policyContent,factoryPolicy,
                                                                                                  ImageVersion.DefaultVersion, PolicyWindowMode.Add);
                            policyWindowPresenter.Commit += OnAddNewPolicyCommit;
                            policyWindowPresenter.Closing += PolicyWindowPresenterClosing(policyWindowPresenter);
                            policyWindowPresenter.Show();
                        });
        }

        /// <summary>
        /// Starting content for a new policy. The user area is treated as machine, the system
        /// volume is included, all fixed volumes are protected, and both image areas get
        /// zero-length include and exclude arrays. 3600000 ms is one hour; 864000 / 10 is folded at
        /// compile time to 86400 seconds, one day.
        /// </summary>
        private static DesktopPolicy CreateEmptyDesktopPolicy()
        {
            return new DesktopPolicy
            {
                Configuration = new DesktopPolicyConfiguration
                                    {
                                        TreatUserAreaAsMachine = true,
                                        UploadChangesIntervalMs = 3600000,
                                        FullUploadChangesIntervalSeconds = 864000 / 10
                                    },
                Volumes = new DesktopPolicyVolumes
                {
                    IncludeSystemVolume = true,
                    ProtectAllFixedVolumes = true
                },
                UserArea = new ImageArea
                {
                    IncludeList = new RulesDirectory[0],
                    ExcludeList = new RulesDirectory[0]
                },
                UnprotectedArea = new ImageArea
                {
                    IncludeList = new RulesDirectory[0],
                    ExcludeList = new RulesDirectory[0]
                },
            };
        }

        /// <summary>
        /// Reads content, name and description from the window before the asynchronous call, then
        /// has the server create the policy from them. On success the window closes and the list is
        /// rebuilt. A server fault puts its text into the window's Error and leaves it open, while
        /// other exceptions are rethrown.
        /// </summary>
        private void OnAddNewPolicyCommit(IPolicyWindowPresenter presenter, PolicyInfo policyInfo)
        {
            DesktopPolicy policyContent = presenter.PolicyUserContent;
            var name = presenter.PolicyName;
            var description = presenter.PolicyDescription;
            ASyncInvoke(() =>
            {
                ApiAddPolicy(policyContent, name, description);
            }, () =>
            {
                presenter.Close();
                RebuildView();
            }, e => 
            {
                if (e is FaultException<ManagementServerFaultCode>)
                {
                    string errMess = GetErrString(e);
                    presenter.Error = errMess ?? string.Empty;
                }
                else
                    throw e;
            });
        }

        private void ApiAddPolicy(DesktopPolicy desktopPolicy, string name, string description)
        {
            api.AddPolicy(desktopPolicy, name, description);
        }

        /// <summary>
        /// Loads this policy's content and the factory content, then opens a Show-mode window at
        /// the policy's own version, where the edit flow passes the latest version. No Commit or
        /// Closing handler is attached to this window.
        /// </summary>
        private void ShowPolicy(PolicyInfo policyInfo)
        {
            DesktopPolicy policyContent = null;
            DesktopPolicy factoryPolicy = null;

            ASyncInvoke(() =>
                            {
                                policyContent = GetPolicyContent(policyInfo);
                                factoryPolicy = GetFactoryPolicyContent();
                            }, () =>
                                   {

                                       policyWindowPresenter = ClientEnvironment.CreatePolicyWindowPresenter(snapin, serverIP, policyInfo,
                                                                                                           policyContent, factoryPolicy,
                                                                                                           policyInfo.PolicyIdentifier.Version,
                                                                                                           PolicyWindowMode.Show);
                                       policyWindowPresenter.Show();
                                   });
        }
    }
}
