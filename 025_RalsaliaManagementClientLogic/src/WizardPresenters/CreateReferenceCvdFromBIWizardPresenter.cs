/*
 * Drives a wizard that creates a reference CVD from a base image. The caller passes the image to
 * RunWizard, the user picks a pending device and a policy from two embedded list subviews, a
 * server check validates the device against the image, and commit sends the image, device and
 * policy identifiers to the management API. The wizard's PreviewPage event sends each page to its
 * initializer. The subview presenters' Transitioning events and the list views' SelectionChanged
 * events feed ListTransitioning and ListSelectionChanged, which set each page's status. A shared
 * wizardTransitioning flag makes selection handling wait while a list is loading, and OnClose
 * closes both subview presenters and detaches every handler the constructor attached.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Ralsalia.Management.ClientLogic.Presentation;
using Management.ClientCommon.Wizards;
using Management.ClientCommon;
using Ralsalia.Management.Common;
using Ralsalia.Management.ClientLogic.Views;
using System.Text;

namespace Ralsalia.Management.ClientLogic.WizardPresenters
{
        public class CreateReferenceCvdFromBIWizardPresenter : BaseWizardPresenter, ICreateReferenceCvdFromBIWizardPresenter
        {
            /// <summary>
            /// Computed once for the type, so every instance shares this prompt; it serves as the
            /// pending page's default description and as its text when the selection is checked.
            /// </summary>
            private static readonly string pendingDesc = ManagementStrings.PleaseSelectPendingDeviceForTheNewReferenceCVD();
            private readonly IManagementApi managementApi;
            private readonly ICreateReferenceCvdFromBIWizard wizard;
            private readonly IPresenter pendingDevicesPresenter;
            private readonly IPresenter policiesPresenter;
            private readonly ISimpleDeviceListView pendingDeviceListView;
            private readonly ISimplePolicyListView policiesListView;
            private readonly string loadingDriveLetter;
            /// <summary>
            /// True while either list is reloading; one flag covers both lists, and while it is set
            /// ListSelectionChanged ignores selection events so the Loading status set by
            /// ListTransitioning stays in place.
            /// </summary>
            private bool wizardTransitioning;
            /// <summary>
            /// Set only by RunWizard before Show; validation, summary and commit all read its
            /// identifier or name, so the wizard has to be started through RunWizard.
            /// </summary>
            private BaseImageInfo baseImageInfo;

            /// <summary>
            /// Subscribes to PreviewPage before calling wizard.Init, then builds the two list
            /// subviews inside the wizard's list controls. InitSubView returns each view and hands
            /// back its presenter through the out parameter, and that presenter's Transitioning
            /// event then drives page status. Finally the pending list is restricted with
            /// GetOsFilter.
            /// </summary>
            public CreateReferenceCvdFromBIWizardPresenter(string serverIP, IManagementSnapin snapin, ICreateReferenceCvdFromBIWizard wizard, IManagementApi managementApi)
                : base(serverIP, snapin, wizard)
            {
                loadingDriveLetter = ManagementStrings.RunningValidationsDots();
                this.wizard = wizard;
                wizard.PreviewPage += PreviewPage;
                wizard.Init();

                pendingDeviceListView = ClientEnvironment.InitSubviewStrategy().
                    InitSubView<SimplePendingDeviceListView, ISimpleDeviceListView, ContainerInfo>(wizard.PendingListViewControl,
                                                                                                   out pendingDevicesPresenter,
                                                                                                   Snapin,
                                                                                                   serverIP);
                pendingDevicesPresenter.Transitioning += PendingDevicesPresenterTransitioning;

                policiesListView = ClientEnvironment.InitSubviewStrategy().
                    InitSubView<SimpleDataOnlyPolicyListView, ISimplePolicyListView, PolicyInfo>(wizard.PolicyListViewControl,
                                                                                                out policiesPresenter,
                                                                                                Snapin,
                                                                                                serverIP);
                policiesPresenter.Transitioning += PolicyListPresenterTransitioning;

                // Selection events from both lists go to ListSelectionChanged, each with its
                // matching wizard page.
                pendingDeviceListView.SelectionChanged += PendingSelectionChanged;
                policiesListView.SelectionChanged += UploadPolicySelectionChanged;
                wizard.Closing += OnClose;
                this.managementApi = managementApi;

                ((ISimpleDeviceListPresenter) pendingDevicesPresenter).SetApplicationFilter(GetOsFilter());
            }

            /// <summary>
            /// Maps the pending list's loading state to the pending page only, so the policy page's
            /// status is unaffected.
            /// </summary>
            private void PendingDevicesPresenterTransitioning(bool transitioning)
            {
                ListTransitioning(transitioning, wizard.GetPage<IPendingSelectionPage>());
            }

            private void PolicyListPresenterTransitioning(bool transitioning)
            {
                ListTransitioning(transitioning, wizard.GetPage<IUploadPolicySelectionPage>());
            }

            private void PendingSelectionChanged(IListView<ContainerInfo> containerInfos)
            {
                ListSelectionChanged(wizard.GetPage<IPendingSelectionPage>());
            }

            private void UploadPolicySelectionChanged(IListView<PolicyInfo> policyInfos)
            {
                ListSelectionChanged(wizard.GetPage<IUploadPolicySelectionPage>());
            }

            /// <summary>
            /// Closes both subview presenters, detaches the six handlers the constructor attached
            /// so the wizard and lists no longer call into this presenter, and stops the validation
            /// control's animations. The event arguments are not used, so closing is not cancelled
            /// here.
            /// </summary>
            private void OnClose(object sender, CancelEventArgs e)
            {
                pendingDevicesPresenter.Close();
                policiesPresenter.Close();
                pendingDevicesPresenter.Transitioning -= PendingDevicesPresenterTransitioning;
                policiesPresenter.Transitioning -= PolicyListPresenterTransitioning;
                pendingDeviceListView.SelectionChanged -= PendingSelectionChanged;
                policiesListView.SelectionChanged -= UploadPolicySelectionChanged;
                wizard.PreviewPage -= PreviewPage;
                wizard.Closing -= OnClose;
                wizard.CompatibilityValidationControl.CloseAnimations();
            }

            /// <summary>
            /// While a list loads, its page gets Loading status. When loading ends, the page is
            /// first set to Error with its default prompt, and then ListSelectionChanged re-checks
            /// the current selection. Example: transitioning=false clears the flag, sets Error,
            /// then SelectionChangedListPage decides from the selection.
            /// </summary>
            private void ListTransitioning(bool transitioning, IWizardPage page)
            {
                // Has to be updated before the call at the end: when loading ends the flag is
                // cleared first, otherwise ListSelectionChanged would return early and the page
                // would stay in Error.
                wizardTransitioning = transitioning;

                wizard.ValidatePage(transitioning ? WizardStatus.Loading : WizardStatus.Error,
                                    page,
                                    DefaultDescription(page));

                if (!transitioning)
                {
                    ListSelectionChanged(page);
                }
            }

            /// <summary>
            /// List pages are judged by SelectionChangedListPage against their own prompt. Any
            /// other page is marked OK with the text from DefaultDescription.
            /// </summary>
            private void ListSelectionChanged(IWizardPage page)
            {
                // Selection events that fire during a reload are dropped; ListTransitioning calls
                // this method again once loading ends.
                if (wizardTransitioning)
                {
                    return;
                }
                if (page.Is<IPendingSelectionPage>())
                {
                    SelectionChangedListPage(page, pendingDeviceListView, pendingDesc);
                }
                else if (page.Is<IUploadPolicySelectionPage>())
                {
                    SelectionChangedListPage(page, policiesListView, ManagementStrings.PleaseSelectACvdPolicy());
                }
                else
                {
                    wizard.ValidatePage(WizardStatus.OK, page, DefaultDescription(page));
                }
            }

            /// <summary>
            /// Sets the page to Error with the loadingDriveLetter text and clears earlier results,
            /// so the page stays in Error until the asynchronous result arrives. The selected
            /// container is read before the call and captured by the lambda, so later selection
            /// changes do not affect this request. A pending device must be selected and
            /// baseImageInfo set, because ContainerId and BiIdentifier are read here.
            /// </summary>
            private void InitAssignmentValidationPage()
            {
                var currentSelectedContainer = GetSelectedContainer();
                var page = wizard.GetPage<IAssignmentValidationPage>();
                wizard.ValidatePage(WizardStatus.Error, page, loadingDriveLetter);
                wizard.CompatibilityValidationControl.Clear();

                ASyncInvoke(
                    () => managementApi.ValidateCreateReferenceCvdFromBI(currentSelectedContainer.ContainerId, baseImageInfo.BiIdentifier),
                    (AssignmentAndDriveCompatibilityValidationResult res) =>
                    {
                        SetAssignmentValidationPageValues(res, page);
                    });
            }

            /// <summary>
            /// When the result or its drive part is null, returns without touching the page, which
            /// then stays in the Error state set by InitAssignmentValidationPage. Otherwise it
            /// shows the drive sizes, splits the problems into blocking and non-blocking lists, and
            /// sets Error if anything blocks.
            /// </summary>
            private void SetAssignmentValidationPageValues(AssignmentAndDriveCompatibilityValidationResult validationResult,
                                                           IWizardPage page)
            {
                if (validationResult == null || validationResult.DriveCompatibilityValidationResult == null)
                {
                    return;
                }
                var driveValidationResult = validationResult.DriveCompatibilityValidationResult;
                wizard.CompatibilityValidationControl.SetDriveValues(driveValidationResult.SourceByteCount,
                                                                     driveValidationResult.SourceDrives,
                                                                     driveValidationResult.TargetDrives);
                IList<ValidationProblem> blockingValidationProblems = new List<ValidationProblem>();
                IList<ValidationProblem> nonBlockingValidationProblems = new List<ValidationProblem>();

                GetValidationProblemLists(validationResult, blockingValidationProblems, nonBlockingValidationProblems);

                wizard.CompatibilityValidationControl.SetValidationProblems(blockingValidationProblems,
                                                                            nonBlockingValidationProblems);

                // Either condition alone yields Error. Example: a valid drive result with one
                // non-blocking assignment problem leaves the blocking list empty, so the page
                // becomes OK.
                if ((!driveValidationResult.Valid && driveValidationResult.ValidationProblem.Blocking) ||
                     blockingValidationProblems.Count > 0)
                {
                    wizard.ValidatePage(WizardStatus.Error, page,
                                        ManagementStrings.
                                            CvdAndDeviceMismatchesFound());
                }
                else
                {
                    wizard.ValidatePage(WizardStatus.OK, page,
                                        ManagementStrings.
                                            ValidationPageDescCreateRef());
                }
            }

            /// <summary>
            /// Appends to collections the caller supplies: first every problem of an invalid
            /// assignment result, then the single drive problem if the drive result is invalid,
            /// each sorted by its Blocking flag. Valid results add nothing.
            /// AssignmentCompatibilityValidationResult is dereferenced directly, but the caller
            /// checks only the drive part for null.
            /// </summary>
            private static void GetValidationProblemLists(AssignmentAndDriveCompatibilityValidationResult validationResult,
                                                 ICollection<ValidationProblem> blockingValidationProblems,
                                                 ICollection<ValidationProblem> nonBlockingValidationProblems)
            {
                var assignmentValidationResult = validationResult.AssignmentCompatibilityValidationResult;
                if (!assignmentValidationResult.IsValid())
                {
                    foreach (ValidationProblem validationProblem in assignmentValidationResult.ValidationProblems)
                    {
                        if (validationProblem.Blocking)
                        {
                            blockingValidationProblems.Add(validationProblem);
                        }
                        else
                        {
                            nonBlockingValidationProblems.Add(validationProblem);
                        }
                    }
                }

                var driveCompatibilityValidationResult = validationResult.DriveCompatibilityValidationResult;
                if (!driveCompatibilityValidationResult.Valid)
                {
                    ValidationProblem validationProblem = driveCompatibilityValidationResult.ValidationProblem;
                    if (validationProblem.Blocking)
                    {
                        blockingValidationProblems.Add(validationProblem);
                    }
                    else
                    {
                        nonBlockingValidationProblems.Add(validationProblem);
                    }
                }
            }

            /// <summary>
            /// Returns the first selected pending device, or null when nothing is selected.
            /// </summary>
            private ContainerInfo GetSelectedContainer()
            {
                IList<ContainerInfo> selectedRows = pendingDeviceListView.GetSelectedDomainObjects();
                return selectedRows.Count > 0 ? selectedRows[0] : null;
            }
           
            /// <summary>
            /// The image is stored before Show because later pages and the commit read
            /// baseImageInfo.
            /// </summary>
            public void RunWizard(BaseImageInfo baseImage)
            {
                baseImageInfo = baseImage;
                Show();
            }

            /// <summary>
            /// Commits only when exactly one policy and exactly one pending device are selected;
            /// otherwise it returns without calling the API or OnAfterWizard. On both success and
            /// failure OnAfterWizard runs first, then either the go-to-tasks message is shown or
            /// the exception goes to HandleKnownException.
            /// </summary>
            protected override void CommitWizard()
            {
                IList<PolicyInfo> selectedRows = policiesListView.GetSelectedDomainObjects();
                if (selectedRows.Count != 1)
                {
                    return;
                }
                PolicyIdentifier selectedPolicyIdentifier = selectedRows[0].PolicyIdentifier;
                IList<ContainerInfo> currentSelectedContainer = pendingDeviceListView.GetSelectedDomainObjects();
                if (currentSelectedContainer.Count != 1)
                {
                    return;
                }
                ContainerId selectedContainerId = currentSelectedContainer[0].ContainerId;

                ASyncInvoke(() =>
                                managementApi.
                                    CreateReferenceCVDFromBI(baseImageInfo.BiIdentifier,
                                                             selectedContainerId,
                                                             selectedPolicyIdentifier),
                            () =>
                                {
                                    OnAfterWizard();
                                    ShowGoToTasksViewMessage(ManagementStrings.ReferenceCvdFromLayerCreation());
                                },
                            (Exception e) =>
                                {
                                    OnAfterWizard();
                                    HandleKnownException(e);
                                });

            }


            /// <summary>
            /// Gives the status text for a page: the policy prompt, the shared pending prompt, or
            /// an empty string for any other page.
            /// </summary>
            private static string DefaultDescription(IWizardPage page)
            {
                if (page.Is<IUploadPolicySelectionPage>())
                {
                    return ManagementStrings.PleaseSelectACvdPolicy();
                }
                return page.Is<IPendingSelectionPage>() ? pendingDesc : "";
            }

            /// <summary>
            /// Runs on every preview of a page, so the validation page repeats its server check and
            /// the summary is rebuilt on each visit; pages of other types get no initialization.
            /// </summary>
            private void PreviewPage(IWizardPage page)
            {
                if (page.Is<IUploadPolicySelectionPage>())
                {
                    InitPolicyPage(page);
                }
                else if (page.Is<IPendingSelectionPage>())
                {
                    InitPendingPage(page);
                }
                else if (page.Is<IAssignmentValidationPage>())
                {
                    InitAssignmentValidationPage();
                }
                else if (page.Is<ISummaryPage>())
                {
                    InitSummaryPage();
                }
            }

            private void InitPendingPage(IWizardPage page)
            {
                InitListPage(page, pendingDeviceListView, pendingDesc);
            }

            private void InitPolicyPage(IWizardPage page)
            {
                InitListPage(page, policiesListView, ManagementStrings.PleaseSelectACvdPolicy());
            }

            /// <summary>
            /// Builds a suffix that is placed after a noun in the summary text: "s" when more than
            /// one device is selected, then ": " and the names as rendered by ToString. Example:
            /// two selected devices give "s: " followed by both names.
            /// </summary>
            private static string GetContainersNamesString(IList<ContainerInfo> containerInfos)
            {
                StringBuilder sb = new StringBuilder();
                if (containerInfos.Count > 1)
                {
                    sb.Append("s");
                }
                sb.Append(": ");
                sb.Append(ToString(containerInfos));
                return sb.ToString();
            }

            /// <summary>
            /// Formats the image as its name plus major and minor version; a name "Base" with
            /// version 3.1 gives "Base (3, 1)". The first selected policy is indexed directly, so a
            /// policy must be selected before the summary page is shown.
            /// </summary>
            private void InitSummaryPage()
            {
                string layerStr = baseImageInfo.Name + " (" +
                                  baseImageInfo.BiIdentifier.Version.Major + ", " +
                                  baseImageInfo.BiIdentifier.Version.Minor + ")";

                string contName = GetContainersNamesString(pendingDeviceListView.GetSelectedDomainObjects());
                wizard.Summary = ManagementStrings.
                    ReferenceCvdWillBeCreatedFromLayerWithDeviceAndPolicy(layerStr,
                                                                              contName,
                                                                              ShortenString(
                                                                                  policiesListView.
                                                                                      GetSelectedDomainObjects()[0].
                                                                                      Name));
            }

            /// <summary>
            /// Wraps the Nor expression in an And with no plain descriptions, giving the filter the
            /// constructor applies so the pending device list leaves out those OS versions.
            /// </summary>
            private static FilterExpression GetOsFilter()
            {
                // Nor matches only devices whose operating system is none of the server, PE or other ones.
                FilterExpression notWindows = FilterExpressions.
                    Nor(new FilterDescription(ElementProperties.CONTAINER_OS_VERSION,
                                              QueryFilterOperator.Eq,
                                              (int)OSVersion.Win2012R2),
                        new FilterDescription(ElementProperties.CONTAINER_OS_VERSION,
                                              QueryFilterOperator.Eq,
                                              (int)OSVersion.WinPe),
                        new FilterDescription(ElementProperties.CONTAINER_OS_VERSION,
                                              QueryFilterOperator.Eq,
                                              (int)OSVersion.Other));
                return FilterExpressions.And(new FilterDescription[0], new[] { notWindows });
            }
        }
}
