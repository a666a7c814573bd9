/*
 * Builds the management client's windows, wizards and presenters on request. Most methods ask the
 * shared ClientEnvironment.FormFactory for a window, then construct a presenter around it with the
 * server address, the snapin and, where needed, the management API and caller-supplied callbacks.
 * The list-selection methods follow one fixed order: make a DialogListViewEnvironment carrying
 * snapin and server address, attach it to a list view, point its ContainerControl at the window's
 * grid, call OnInitialize to get the list presenter, call OnShow, then wrap view, window and
 * presenter in a selection presenter. Instance state is an OsFlowUtils created with the provider
 * and a file services object that GetFileServices creates on first use and then hands to every
 * wizard this instance builds.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Forms;
using Management.ClientCommon;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Helper;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Management.ClientCommon.Windows;
using Management.ClientCommon.Wizards;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Helper;
using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Management.ClientLogic.Views;
using Ralsalia.Management.ClientLogic.WizardPresenters;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic
{
    /// <summary>
    /// Implements IClientEnvironmentProvider as a factory. Many members are virtual, so a derived
    /// provider can override them to substitute its own windows or presenters while inheriting the
    /// rest.
    /// </summary>
    public class ClientEnvironmentProvider : IClientEnvironmentProvider
    {
        /// <summary>
        /// Static, so one logger serves all provider instances. In this class it is used only to
        /// record the filter applied in CreateBISelectionListPresenter.
        /// </summary>
        private static readonly ILogger logger = LogFactory.GetLogger(typeof (ClientEnvironmentProvider));
        /// <summary>
        /// Created once per provider and never reassigned, so the OsFlowUtils property returns the
        /// same object for the provider's whole lifetime.
        /// </summary>
        private readonly OsFlowUtils osFlowUtils = new OsFlowUtils();
        /// <summary>
        /// Stays null until the first GetFileServices call and is then reused, so the wizards built
        /// by one provider share a single file services object.
        /// </summary>
        private IFileServices fileServices;

        #region IClientEnvironmentProvider Members

        /// <summary>
        /// Returns a new TimeZoneManager on every call; nothing is cached, so a caller that needs
        /// one shared manager has to keep the instance itself.
        /// </summary>
        public virtual ITimeZoneManager CreateTimeZoneManager()
        {
            return new TimeZoneManager();
        }

        /// <summary>
        /// Like CreateTimeZoneManager, this builds a fresh strategy object on each call and keeps
        /// no reference to it.
        /// </summary>
        public virtual IInitSubviewStrategy CreateInitSubviewStrategy()
        {
            return new InitSubViewStrategy();
        }

        /// <summary>
        /// Builds a single-selection window listing BaseImageInfo items. The optional filter is
        /// applied after OnInitialize has produced the list presenter and before OnShow, so it is
        /// already in place when the view is shown. A null filter skips that step and leaves the
        /// list unfiltered. The window gets no owner here, and its title and description are set
        /// before the list is built.
        /// </summary>
        public virtual ISimpleListSelectionWindowPresenter<BaseImageInfo> CreateBISelectionListPresenter(
            IManagementSnapin snapin, string serverIP, FilterExpression filter)
        {
            // A null owner is passed, unlike CreateVolumeSelectionListPresenter and
            // CreateAssignPolicyWindowPresenter, which forward the caller's owner window.
            ISimpleListSelectionWindow window = ClientEnvironment.FormFactory.CreateSimpleListSelectionWindow(null);
            window.WindowTitle = ManagementStrings.SelectALayerToCompareProgramsWith();
            window.Description = ManagementStrings.SelectALayer();

            // The environment is the channel through which the list view learns which snapin and
            // server it serves; the hosting grid is added to it below.
            var listViewEnvironment = new DialogListViewEnvironment {Snapin = snapin, ServerIP = serverIP};

            var listView = new SimpleBiListView
                               {
                                   ViewEnvironment = listViewEnvironment
                               };

            // The window's grid becomes the list's host. This happens before OnInitialize so the
            // view has its container when it initializes.
            listViewEnvironment.ContainerControl = window.ContainerGridControl;
            // The cast is needed because SetFilter belongs to ISimpleBiListPresenter. If
            // OnInitialize returned a presenter of another type, the cast would throw
            // InvalidCastException before the window is returned.
            var presenter = (ISimpleBiListPresenter) listView.OnInitialize();
            if (filter != null)
            {
                // The filter is written to the debug log through its string form.
                logger.DebugFormat(@"Setting filter: {0}", filter);
                presenter.SetFilter(filter);
            }
            // OnShow runs last, after the optional filter, which keeps the environment,
            // initialize, filter and show order intact.
            listView.OnShow();

            // The returned presenter owns the view, the window and the list presenter together, so
            // the caller reaches the window only through it.
            return new SimpleListSelectionWindowPresenter<BaseImageInfo>(listView, window, snapin, presenter);
        }

        /// <summary>
        /// Same build sequence as CreateBISelectionListPresenter, but the window comes from
        /// CreateVolumeChooserWindow with the caller's ownerWindow, no title or description is set
        /// here, and no filter step is offered.
        /// </summary>
        public virtual ISimpleListSelectionWindowPresenter<VolumeWithCvdCount> CreateVolumeSelectionListPresenter(
            IManagementSnapin snapin, string serverIP, object ownerWindow)
        {
            ISimpleListSelectionWindow window = ClientEnvironment.FormFactory.CreateVolumeChooserWindow(ownerWindow);

            var listViewEnvironment = new DialogListViewEnvironment {Snapin = snapin, ServerIP = serverIP};

            var listView = new SimpleVolumeListView
                               {
                                   ViewEnvironment = listViewEnvironment
                               };

            // The container is set before OnInitialize, as in the other list builders, so the
            // volume list initializes inside the chooser's grid.
            listViewEnvironment.ContainerControl = window.ContainerGridControl;
            // The presenter is kept as a plain IPresenter because nothing further is called on it
            // before it is wrapped.
            IPresenter presenter = listView.OnInitialize();
            listView.OnShow();

            return new SimpleListSelectionWindowPresenter<VolumeWithCvdCount>(listView, window, snapin, presenter);
        }

        /// <summary>
        /// Delegates to CreateSimpleSelectionListPresenter with a driver list view and the driver
        /// strings. The result allows several items to be chosen, unlike the single-selection
        /// presenters above.
        /// </summary>
        public virtual ISimpleMultiListSelectionWindowPresenter<DriverInfo> CreateDriverSelectionListPresenter(
            IManagementSnapin snapin, string serverIP)
        {
            var currentView = new SimpleDriverListView();
            return CreateSimpleSelectionListPresenter(currentView, ManagementStrings.AddDrivers(),
                                                      ManagementStrings.SelectAddDriversToFolder(), snapin, serverIP);
        }

        /// <summary>
        /// A pass-through to the form factory; the tag object is stored with the item as given.
        /// </summary>
        public ICheckBoxTreeViewItem CreateCheckBoxTreeItem(string name, object tag)
        {
            return ClientEnvironment.FormFactory.CreateCheckBoxTreeItem(name, tag);
        }

        /// <summary>
        /// The window is created first and handed to the presenter, which receives the server
        /// address, snapin and window in that order.
        /// </summary>
        public IProfileWindowPresenter CreateProfileWindowPresenter(string serverIP, IManagementSnapin snapin)
        {
            IProfileWindow window = ClientEnvironment.FormFactory.CreateProfileWindow();
            return new ProfileWindowPresenter(serverIP, snapin, window);
        }

        /// <summary>
        /// Same shape as CreateProfileWindowPresenter: a factory-made window wrapped by a presenter
        /// that knows the server and snapin.
        /// </summary>
        public IFolderSelectionWindowPresenter CreateFolderSelectionWindowPresenter(string serverIp,
                                                                                    IManagementSnapin snapin)
        {
            IFolderSelectionWindow window = ClientEnvironment.FormFactory.CreateFolderSelectionWindow();
            return new FolderSelectionWindowPresenter(serverIp, snapin, window);
        }

        /// <summary>
        /// Uses the compatibility validation wizard with the upgrade title and layer-specific
        /// results text. The presenter constructor takes the API before the snapin, an order that
        /// differs from most presenters here and matters when changing arguments.
        /// </summary>
        public ILayerUpgradePresenter CreateLayerUpgradePresenter(IManagementSnapin snapin, string serverIP,
                                                                  IManagementApi api)
        {
            IBICompatibilityValidationWizard window =
                ClientEnvironment.FormFactory.CreateBiCompatibilityValidationWizard(
                    ManagementStrings.UpgradeLayer(), ManagementStrings.ValidationResultsDescLayer());

            return new LayerUpgradePresenter(serverIP, api, snapin, window);
        }

        /// <summary>
        /// Uses the same compatibility validation wizard as the layer upgrade, with driver-library
        /// texts. afterCommitAction is forwarded unchanged, and when it runs is decided by the
        /// presenter.
        /// </summary>
        public IValidateAndExecuteWizardPresenter CreateSetDriverLibraryWizardPresenter(IManagementSnapin snapin,
                                                                                        string serverIP,
                                                                                        IManagementApi managementAPI,
                                                                                        Action afterCommitAction)
        {
            IBICompatibilityValidationWizard window =
                ClientEnvironment.FormFactory.CreateBiCompatibilityValidationWizard(
                    ManagementStrings.ApplyDriverLibrary(), ManagementStrings.ValidationResultsDescDriver());

            return new SetDriverLibraryWizardPresenter(serverIP, snapin, window, managementAPI, afterCommitAction);
        }

        /// <summary>
        /// Identical window and texts to CreateSetDriverLibraryWizardPresenter; only the presenter
        /// class differs, a variant aimed at reference items.
        /// </summary>
        public IValidateAndExecuteWizardPresenter CreateSetDriverLibraryForReferenceWizardPresenter(
            IManagementSnapin snapin,
            string serverIP,
            IManagementApi managementAPI,
            Action afterCommitAction)
        {
            IBICompatibilityValidationWizard window =
                ClientEnvironment.FormFactory.CreateBiCompatibilityValidationWizard(
                    ManagementStrings.ApplyDriverLibrary(), ManagementStrings.ValidationResultsDescDriver());

            return new SetDriverLibraryToReferenceWizardPresenter(serverIP, snapin, window, managementAPI,
                                                                  afterCommitAction);
        }

        /// <summary>
        /// Forwards straight to the form factory, which establishes the owner relation between the
        /// two windows.
        /// </summary>
        public void SetWindowOwner(IManagementWindow child, IManagementWindow parent)
        {
            ClientEnvironment.FormFactory.SetWindowOwner(child, parent);
        }

        #endregion

        /// <summary>
        /// Generic builder behind CreateDriverSelectionListPresenter. It creates an ownerless list
        /// window with the caller's title and description and runs the usual environment,
        /// container, OnInitialize and OnShow sequence on the supplied view. It then wraps the
        /// result in a multi-selection presenter. T is limited to reference types by the class
        /// constraint.
        /// </summary>
        private static ISimpleMultiListSelectionWindowPresenter<T> CreateSimpleSelectionListPresenter<T>(
            IListView<T> listView, string title, string description, IManagementSnapin snapin, string serverIp)
            where T : class
        {
            ISimpleListSelectionWindow window = ClientEnvironment.FormFactory.CreateSimpleListSelectionWindow(null);
            window.WindowTitle = title;
            window.Description = description;
            var listViewEnvironment = new DialogListViewEnvironment
                                          {
                                              Snapin = snapin,
                                              ServerIP = serverIp
                                          };
            // The view arrives already constructed, so its environment is assigned here rather
            // than in an object initializer as in the other builders.
            listView.ViewEnvironment = listViewEnvironment;
            listViewEnvironment.ContainerControl = window.ContainerGridControl;
            // OnInitialize runs only after both ViewEnvironment and ContainerControl are set, the
            // same precondition the non-generic builders keep.
            IPresenter presenter = listView.OnInitialize();
            listView.OnShow();
            return new SimpleMultiListSelectionWindowPresenter<T>(listView, window, snapin, presenter);
        }

        /// <summary>
        /// The assign wizard presenter gets the provider's shared file services from
        /// GetFileServices, creating them on first use.
        /// </summary>
        public virtual IAssignBIWizardPresenter CreateAssignBIWizardPresenter(IManagementSnapin snapin,
                                                                              string serverIP, IManagementApi managementApi)
        {
            IAssignBiWizard window = ClientEnvironment.FormFactory.CreateAssignBiWizard();
            return new AssignBiWizardPresenter(serverIP, snapin, window, managementApi, GetFileServices());
        }

        /// <summary>
        /// Same window and arguments as CreateAssignBIWizardPresenter; only the presenter class
        /// changes to the reference variant.
        /// </summary>
        public virtual IAssignBIWizardPresenter CreateAssignBIWizardPresenterReference(IManagementSnapin snapin,
                                                                                       string serverIP,
                                                                                       IManagementApi managementApi)
        {
            IAssignBiWizard window = ClientEnvironment.FormFactory.CreateAssignBiWizard();
            return new AssignBiWizardPresenterReference(serverIP, snapin, window, managementApi, GetFileServices());
        }

        /// <summary>
        /// The factory method is named for modifying layers, while the presenter built around its
        /// window is the UpdateLayersWizardPresenter; both names refer to the same wizard.
        /// </summary>
        public IUpdateLayersWizardPresenter CreateModifyLayersWizardPresenter(IManagementSnapin snapin,
                                                                              string serverIP, IManagementApi managementApi)
        {
            IUpdateLayersWizard window = ClientEnvironment.FormFactory.CreateModifyLayersWizard();
            return new UpdateLayersWizardPresenter(serverIP, snapin, window, managementApi, GetFileServices());
        }

        /// <summary>
        /// Reference counterpart of CreateModifyLayersWizardPresenter, with the same window and the
        /// shared file services.
        /// </summary>
        public IUpdateLayersWizardPresenter CreateModifyLayersWizardPresenterReference(IManagementSnapin snapin,
                                                                                       string serverIP,
                                                                                       IManagementApi managementApi)
        {
            IUpdateLayersWizard window = ClientEnvironment.FormFactory.CreateModifyLayersWizard();
            return new UpdateLayersWizardPresenterReference(serverIP, snapin, window, managementApi,
                                                            GetFileServices());
        }

        /// <summary>
        /// The window comes from CreateEnforceWizard rather than the compatibility validation
        /// factory, but it is typed as IBICompatibilityValidationWizard. onEnforce is passed
        /// through untouched together with the shared file services.
        /// </summary>
        public virtual IValidateAndExecuteWizardPresenter CreateEnforceBIPresenter(IManagementSnapin snapin,
                                                                                   string serverIP,
                                                                                   IManagementApi managementApi,
                                                                                   Action onEnforce)
        {
            IBICompatibilityValidationWizard window = ClientEnvironment.FormFactory.CreateEnforceWizard(
                ManagementStrings.EnforceAllLayers(), ManagementStrings.ValidationResultsDescEnforce());
            return new EnforceBIWizardPresenter(serverIP, snapin, window, managementApi, GetFileServices(), onEnforce);
        }

        /// <summary>
        /// Same window and texts as CreateEnforceBIPresenter; only the presenter class differs,
        /// aimed at reference items.
        /// </summary>
        public virtual IValidateAndExecuteWizardPresenter CreateEnforceBIToReferencePresenter(IManagementSnapin snapin,
                                                                                              string serverIP,
                                                                                              IManagementApi managementApi,
                                                                                              Action onEnforce)
        {
            IBICompatibilityValidationWizard window = ClientEnvironment.FormFactory.CreateEnforceWizard(
                ManagementStrings.EnforceAllLayers(), ManagementStrings.ValidationResultsDescEnforce());
            return new EnforceBIWizardPresenterReference(serverIP, snapin, window, managementApi, GetFileServices(), onEnforce);
        }

        /// <summary>
        /// Only the view and its environment are built. Unlike CreateStaticCollectionPresenter, no
        /// ContainerControl is set and neither OnInitialize nor OnShow is called, so those steps
        /// remain with the caller.
        /// </summary>
        public ISimpleCollectionListView CreateStaticCollectionListView(IManagementSnapin snapin, string serverIP)
        {
            var listViewEnvironment = new DialogListViewEnvironment {Snapin = snapin, ServerIP = serverIP};

            return new SimpleStaticCollectionListView {ViewEnvironment = listViewEnvironment};
        }

        /// <summary>
        /// No window is created; the caller supplies both the validation page and the control the
        /// presenter drives.
        /// </summary>
        public IValidationPagePresenter CreateValidationPagePresenter(IManagementSnapin snapin,
                                                                      string serverIP,
                                                                      IBIAssignmentValidationPage biValidationPage,
                                                                      IAssignValidationControl assignValidationControl)
        {
            return new ValidationPagePresenter(serverIP, snapin, biValidationPage, assignValidationControl);
        }

        /// <summary>
        /// Builds the support object from an existing validation presenter, typically one returned
        /// by CreateValidationPagePresenter, along with the API.
        /// </summary>
        public IValidationPageSupport CreateValidationPageSupport(string serverIP, IManagementSnapin snapin,
                                                                  IManagementApi api,
                                                                  IValidationPagePresenter validationPresenter)
        {
            return new ValidationPageSupport(serverIP, snapin, api, validationPresenter);
        }

        /// <summary>
        /// Creates the reference-CVD-from-BI wizard window and wraps it; the presenter takes the
        /// API last.
        /// </summary>
        public ICreateReferenceCvdFromBIWizardPresenter CreateReferenceCvdFromBIWizardPresenter(
            IManagementSnapin snapin,
            string serverIP, IManagementApi managementApi)
        {
            ICreateReferenceCvdFromBIWizard window = ClientEnvironment.FormFactory.CreateReferenceCvdFromBiWizard();
            return new CreateReferenceCvdFromBIWizardPresenter(serverIP, snapin, window, managementApi);
        }

        /// <summary>
        /// Embeds a volume list in a control the caller owns instead of a new window. The control's
        /// grid hosts the list, and serverIP goes both into the environment and to
        /// ListSelectionPresenter directly.
        /// </summary>
        public IListSelectionPresenter<VolumeWithCvdCount> CreateVolumeListSelectionPresenter(
            IManagementSnapin snapin, string serverIP, IListSelectionControl control)
        {
            var listViewEnvironment = new DialogListViewEnvironment {Snapin = snapin, ServerIP = serverIP};

            var simpleVolumeListView = new SimpleVolumeListView
                                           {
                                               ViewEnvironment = listViewEnvironment
                                           };
            listViewEnvironment.ContainerControl = control.ContainerGridControl;
            IPresenter presenter = simpleVolumeListView.OnInitialize();
            simpleVolumeListView.OnShow();

            return new ListSelectionPresenter<VolumeWithCvdCount>(simpleVolumeListView, control, snapin, presenter,
                                                                  serverIP);
        }

        /// <summary>
        /// Builds the storage report window with an embedded volume list. AllowBlocked is set to
        /// true only here; the other volume lists in this class leave it at its default. The list
        /// is hosted in the window's VolumeSelectionControl rather than a ContainerGridControl, and
        /// afterClose is forwarded to the report presenter.
        /// </summary>
        public IReportWindowPresenter CreateServerStorageReportWindowPresenter(IManagementSnapin snapin,
                                                                               string serverIP, Action afterClose)
        {
            IServerStorageReportWindow window = ClientEnvironment.FormFactory.CreateServerStorageReportWindow();

            var listViewEnvironment = new DialogListViewEnvironment {Snapin = snapin, ServerIP = serverIP};

            var simpleVolumeListView = new SimpleVolumeListView
                                           {
                                               ViewEnvironment = listViewEnvironment,
                                               AllowBlocked = true
                                           };

            listViewEnvironment.ContainerControl = window.VolumeSelectionControl;
            IPresenter presenter = simpleVolumeListView.OnInitialize();
            simpleVolumeListView.OnShow();
            return new ServerStorageReportWindowPresenter(window, serverIP, snapin, presenter, afterClose);
        }

        /// <summary>
        /// Wraps the dry-run wizard window. The report-name function, caption, report action and
        /// module-report flag are passed through unchanged, so their meaning is set by the caller
        /// and the presenter.
        /// </summary>
        public IReportWindowPresenter CreateDryRunWithLayersWizardPresenter(string serverIP,
                                                                            IManagementSnapin snapin,
                                                                            Action afterClose,
                                                                            Func<string, DateTime, string> reportName,
                                                                            string caption,
                                                                            GenerateReportAction generateReportAction,
                                                                            bool includeModuleReport)
        {
            IDryRunWithLayersWizard window = ClientEnvironment.FormFactory.CreateDryRunWithLayersWizard();
            return new DryRunWithLayersWizardPresenter(serverIP, snapin, window, afterClose, reportName, caption,
                                                       generateReportAction, includeModuleReport);
        }

        /// <summary>
        /// The hardware report presenter takes the window first, followed by server, snapin and the
        /// close callback.
        /// </summary>
        public IReportWindowPresenter CreateDeviceHardwareReportWindowPresenter(IManagementSnapin snapin,
                                                                                string serverIP, Action afterClose)
        {
            IDeviceHardwareReportWindow window = ClientEnvironment.FormFactory.CreateDeviceHardwareReportWindow();
            return new DeviceHardwareReportWindowPresenter(window, serverIP, snapin, afterClose);
        }

        /// <summary>
        /// Each cluster configuration presenter gets its own new Scrambler and Timer, so no two
        /// windows share those objects.
        /// </summary>
        public IClusterConfigurationPresenter CreateClusterConfigurationPresenter(string serverIP,
                                                                                  IManagementApi managementApi,
                                                                                  IManagementSnapin snapin)
        {
            IClusterConfigurationWindow window = ClientEnvironment.FormFactory.CreateClusterConfigurationWindow();
            IClusterConfigurationPresenter presenter = new ClusterConfigurationPresenter(serverIP, managementApi, window,
                                                                                         snapin, new Scrambler(),
                                                                                         new Timer());
            return presenter;
        }

        /// <summary>
        /// No window is created here. The caller provides the license key control and the
        /// BaseImageInfo it concerns.
        /// </summary>
        public ILicenseKeyPresenter CreateLicenseKeyPresenter(string serverIP, IManagementApi managementApi,
                                                              IManagementSnapin snapin,
                                                              ILicenseKeyControl licenseKeyControl,
                                                              BaseImageInfo biInfo)
        {
            return new LicenseKeyPresenter(serverIP, managementApi, snapin, licenseKeyControl, biInfo);
        }

        /// <summary>
        /// Builds a presenter for one tree node. No window is involved, and the node is passed
        /// first.
        /// </summary>
        public IFolderPresenter CreateFolderPresenter(IManagementTreeNode node, string serverIp,
                                                      IManagementApi managementApi, IManagementSnapin snapin)
        {
            return new FolderPresenter(node, serverIp, managementApi, snapin);
        }

        /// <summary>
        /// The CVD selection methods from here down all build the same CvdsSelectionPresenter type.
        /// They differ only in the generic list view argument, which decides what kind of list the
        /// selection control shows; this one uses the app-layer assignment list.
        /// </summary>
        public ICvdsSelectionPresenter CreateAssignAppLayersCvdsSelectionPresenter(string serverIP,
                                                                                   IManagementSnapin snapin,
                                                                                   ICvdsSelectionControl cvdsSelectionControl)
        {
            return new CvdsSelectionPresenter<SimpleAssignAppLayersCvdListView>(cvdsSelectionControl, serverIP,
                                                                                snapin);
        }

        /// <summary>
        /// Reference counterpart of CreateAssignAppLayersCvdsSelectionPresenter, selecting the
        /// reference app-layer list view.
        /// </summary>
        public ICvdsSelectionPresenter CreateAssignAppLayersReferenceCvdsSelectionPresenter(string serverIP,
                                                                                            IManagementSnapin snapin,
                                                                                            ICvdsSelectionControl
                                                                                                cvdsSelectionControl)
        {
            return new CvdsSelectionPresenter<SimpleAssignAppLayersReferenceCvdListView>(cvdsSelectionControl, serverIP,
                                                                                         snapin);
        }

        /// <summary>
        /// Uses the plain CVD list view as the generic argument.
        /// </summary>
        public ICvdsSelectionPresenter CreateCvdsSelectionPresenter(string serverIP, IManagementSnapin snapin,
                                                                    ICvdsSelectionControl cvdsSelectionControl)
        {
            return new CvdsSelectionPresenter<SimpleCvdListView>(cvdsSelectionControl, serverIP, snapin);
        }

        /// <summary>
        /// Uses the reference CVD list view as the generic argument.
        /// </summary>
        public ICvdsSelectionPresenter CreateReferenceCvdsSelectionPresenter(string serverIP, IManagementSnapin snapin,
                                                                             ICvdsSelectionControl cvdsSelectionControl)
        {
            return new CvdsSelectionPresenter<SimpleReferenceCvdListView>(cvdsSelectionControl, serverIP, snapin);
        }

        /// <summary>
        /// Uses the migrate list view as the generic argument.
        /// </summary>
        public ICvdsSelectionPresenter CreateMigrateCvdsSelectionPresenter(string serverIP, IManagementSnapin snapin,
                                                                           ICvdsSelectionControl cvdsSelectionControl)
        {
            return new CvdsSelectionPresenter<SimpleMigrateCvdListView>(cvdsSelectionControl, serverIP, snapin);
        }

        /// <summary>
        /// Uses the all-CVDs list view as the generic argument.
        /// </summary>
        public ICvdsSelectionPresenter CreateAllCvdsSelectionPresenter(string serverIP, IManagementSnapin snapin,
                                                                       ICvdsSelectionControl cvdsSelectionControl)
        {
            return new CvdsSelectionPresenter<SimpleAllCvdsListView>(cvdsSelectionControl, serverIP, snapin);
        }

        /// <summary>
        /// Uses the data-only list view as the generic argument.
        /// </summary>
        public ICvdsSelectionPresenter CreateDataOnlyCvdsSelectionPresenter(string serverIP, IManagementSnapin snapin,
                                                                            ICvdsSelectionControl cvdsSelectionControl)
        {
            return new CvdsSelectionPresenter<SimpleDataOnlyCvdListView>(cvdsSelectionControl, serverIP, snapin);
        }

        /// <summary>
        /// Lazy creation: on the first call fileServices is null, so a FileServices is created,
        /// stored, and returned as the value of the assignment. Every later call returns that same
        /// stored object. The wizards built by this provider therefore share one instance.
        /// </summary>
        public IFileServices GetFileServices()
        {
            return fileServices ?? (fileServices = new FileServices());
        }

        /// <summary>
        /// Rebase wizard driven by a container and an explicit mode. A new MachineNamePresenter is
        /// created for each wizard and passed in with the shared file services.
        /// </summary>
        public IRebaseWizardPresenter CreateRebaseWizardPresenter(IManagementSnapin snapIn, IManagementApi managementApi,
                                                                  string serverIp, ContainerInfo container,
                                                                  RebaseWizardMode mode)
        {
            IRebaseWizard window = ClientEnvironment.FormFactory.CreateRebaseWizard();
            IMachineNamePresenter machineNamePresenter = new MachineNamePresenter(snapIn, managementApi, serverIp);
            return new RebaseWizardPresenter(serverIp, snapIn, window, managementApi, machineNamePresenter, container,
                                             mode, GetFileServices());
        }

        /// <summary>
        /// Overload that starts from a CVD instead of a container. It takes no mode argument, so
        /// any mode is chosen by that presenter constructor.
        /// </summary>
        public IRebaseWizardPresenter CreateRebaseWizardPresenter(IManagementSnapin snapIn, IManagementApi managementApi,
                                                                  string serverIp, ManagementCvdInfo cvd)
        {
            IRebaseWizard window = ClientEnvironment.FormFactory.CreateRebaseWizard();
            IMachineNamePresenter machineNamePresenter = new MachineNamePresenter(snapIn, managementApi, serverIp);
            return new RebaseWizardPresenter(serverIp, snapIn, window, managementApi, machineNamePresenter, cvd,
                                             GetFileServices());
        }

        /// <summary>
        /// Wraps a validation control the caller supplies; no window is created.
        /// </summary>
        public IAssignValidationPresenter CreateAssignValidationPresenter(IManagementSnapin snapIn, string serverIp,
                                                                          IAssignValidationControl
                                                                              assignValidationControl)
        {
            return new AssignValidationPresenter(serverIp, snapIn, assignValidationControl);
        }

        /// <summary>
        /// Creates the in-progress window and a presenter that takes the window before the snapin.
        /// </summary>
        public IInProgressPresenter CreateInProgressPresenter(IManagementSnapin snapIn)
        {
            IInProgressWindow window = ClientEnvironment.FormFactory.CreateInProgressWindow();
            return new InProgressPresenter(window, snapIn);
        }

        /// <summary>
        /// Single-selection window for choosing a policy, owned by the caller's ownerWindow. The
        /// reference flag selects which policy list view fills it, and the rest follows the usual
        /// environment, container, initialize and show sequence.
        /// </summary>
        public ISimpleListSelectionWindowPresenter<PolicyInfo> CreateAssignPolicyWindowPresenter(
            IManagementSnapin snapin, string serverIp, object ownerWindow, bool reference)
        {
            ISimpleListSelectionWindow window = ClientEnvironment.FormFactory.CreateSimpleListSelectionWindow(
                ownerWindow);

            window.WindowTitle = ManagementStrings.AssignCvdPolicy();
            window.Description = ManagementStrings.PleaseSelectACvdPolicy();

            var listViewEnvironment = new DialogListViewEnvironment {Snapin = snapin, ServerIP = serverIp};

            // When reference is true the data-only policy list is used, otherwise the plain policy
            // list. SimpleDataOnlyPolicyListView must be assignable to SimplePolicyListView for
            // this conditional to compile.
            SimplePolicyListView simpleListView = reference
                                                      ? new SimpleDataOnlyPolicyListView
                                                            {
                                                                ViewEnvironment = listViewEnvironment
                                                            }
                                                      : new SimplePolicyListView
                                                            {
                                                                ViewEnvironment = listViewEnvironment
                                                            };

            listViewEnvironment.ContainerControl = window.ContainerGridControl;
            IPresenter presenter = simpleListView.OnInitialize();
            simpleListView.OnShow();
            return new SimpleListSelectionWindowPresenter<PolicyInfo>(simpleListView, window, snapin, presenter);
        }

        /// <summary>
        /// Multi-selection window of CollectionInfo items from CreateCollectionListWindow. No title
        /// or description is set here, unlike the generic helper, so that window supplies its own.
        /// </summary>
        public ISimpleMultiListSelectionWindowPresenter<CollectionInfo> CreateStaticCollectionPresenter(
            IManagementSnapin snapin, string serverIP)
        {
            ISimpleListSelectionWindow window = ClientEnvironment.FormFactory.CreateCollectionListWindow();
            var listViewEnvironment = new DialogListViewEnvironment {Snapin = snapin, ServerIP = serverIP};
            var simpleListView = new SimpleStaticCollectionListView {ViewEnvironment = listViewEnvironment};
            listViewEnvironment.ContainerControl = window.ContainerGridControl;
            IPresenter presenter = simpleListView.OnInitialize();
            simpleListView.OnShow();
            return new SimpleMultiListSelectionWindowPresenter<CollectionInfo>(simpleListView, window, snapin, presenter);
        }

        /// <summary>
        /// The policy data, factory policy, latest version and mode go only into the window. The
        /// presenter receives just server, snapin and window, so it reaches that state through the
        /// window.
        /// </summary>
        public IPolicyWindowPresenter CreatePolicyWindowPresenter(IManagementSnapin snapin, string serverIP,
                                                                  PolicyInfo policyInfo,
                                                                  DesktopPolicy desktopPolicy,
                                                                  DesktopPolicy factoryPolicy, ImageVersion latestVersion,
                                                                  PolicyWindowMode mode)
        {
            IPolicyWindow window = ClientEnvironment.FormFactory.CreateNewPolicyWindow(policyInfo, desktopPolicy,
                                                                                       factoryPolicy, latestVersion,
                                                                                       mode);
            return new PolicyWindowPresenter(serverIP, snapin, window);
        }

        /// <summary>
        /// The reference flag picks the presenter class. True gives
        /// ReferenceCvdHistoryWindowPresenter, which must be assignable to
        /// CvdHistoryWindowPresenter; false gives the base class. Both get the same window and CVD.
        /// </summary>
        public ICvdHistoryWindowPresenter CreateCvdHistoryWindowPresenter(IManagementSnapin snapin, string serverIP,
                                                                          IManagementApi managementApi,
                                                                          ManagementCvdInfo cvdInfo, bool reference)
        {
            ICvdHistoryWindow window = ClientEnvironment.FormFactory.CreateCvdHistoryWindow();
            CvdHistoryWindowPresenter presenter =
                reference
                    ? new ReferenceCvdHistoryWindowPresenter(serverIP, snapin, managementApi, window, cvdInfo)
                    : new CvdHistoryWindowPresenter(serverIP, snapin, managementApi, window, cvdInfo);
            return presenter;
        }

        /// <summary>
        /// Creates the properties window and a presenter for the given BaseImageInfo.
        /// </summary>
        public IBIPropertiesPresenter CreateBIPropertiesPresenter(IManagementSnapin snapin, string serverIP,
                                                                  IManagementApi api, BaseImageInfo bi)
        {
            IBIPropsWindow window = ClientEnvironment.FormFactory.CreateBiPropsWindow();
            return new BIPropertiesPresenter(serverIP, snapin, api, window, bi);
        }

        /// <summary>
        /// The showProgramFiles flag and the container id go to the presenter; the window itself is
        /// created with no arguments.
        /// </summary>
        public IDevicePropertiesPresenter CreateDevicePropertiesPresenter(IManagementSnapin snapin, string serverIP,
                                                                          IManagementApi api, ContainerId containerID,
                                                                          bool showProgramFiles)
        {
            IDevicePropsWindow window = ClientEnvironment.FormFactory.CreateDevicePropsWindow();
            IDevicePropertiesPresenter presenter = new DevicePropertiesPresenter(serverIP, snapin, api, window,
                                                                                 containerID, showProgramFiles);
            return presenter;
        }

        /// <summary>
        /// Restore wizard overload driven by a RestoreWizardMode.
        /// </summary>
        public IRestoreWizardPresenter CreateRestoreWizardPresenter(string serverIp, IManagementSnapin snapin,
                                                                    IManagementApi api,
                                                                    RestoreWizardMode restoreMode)
        {
            IRestoreWizard window = ClientEnvironment.FormFactory.CreateRestoreWizard();
            return new RestoreWizardPresenter(serverIp, snapin, window, api, restoreMode);
        }

        /// <summary>
        /// Restore wizard overload driven by a container, using the same window type as the
        /// mode-based overload.
        /// </summary>
        public IRestoreWizardPresenter CreateRestoreWizardPresenter(string serverIp, IManagementSnapin snapin,
                                                                    IManagementApi api,
                                                                    ContainerInfo container)
        {
            IRestoreWizard window = ClientEnvironment.FormFactory.CreateRestoreWizard();
            return new RestoreWizardPresenter(serverIp, snapin, window, api, container);
        }

        public IBiRulesWizardPresenter CreateBIRulesWizardPresenter(string serverIp, IManagementSnapin snapin,
                                                                    IManagementApi api,
                                                                    BIRulesDetailsInfo biRulesDetailsInfo)
        {
            IBiRulesWizard window = ClientEnvironment.FormFactory.CreateBiRulesWizard();
            return new BiRulesWizardPresenter(serverIp, snapin, window, api, biRulesDetailsInfo);
        }

        /// <summary>
        /// The reference flag is forwarded, and the fourth argument is fixed to false.
        /// CreateAssignNewMassCvdWizardPresenter uses the opposite pair, reference false and fourth
        /// argument true, and is otherwise the same.
        /// </summary>
        public IAssignNewCvdWizardPresenter CreateAssignNewCvdWizardPresenter(string serverIp, IManagementSnapin snapin,
                                                                              IManagementApi api, bool reference)
        {
            IAssignNewCvdWizard window = ClientEnvironment.FormFactory.CreateAssignNewCvdWizard();
            return new AssignNewCvdWizardPresenter(serverIp, snapin, reference, false, window, api, GetFileServices());
        }

        /// <summary>
        /// Same window and presenter class as CreateAssignNewCvdWizardPresenter; only the two
        /// boolean arguments differ, as noted there.
        /// </summary>
        public IAssignNewCvdWizardPresenter CreateAssignNewMassCvdWizardPresenter(string serverIp,
                                                                                  IManagementSnapin snapin,
                                                                                  IManagementApi api)
        {
            IAssignNewCvdWizard window = ClientEnvironment.FormFactory.CreateAssignNewCvdWizard();
            return new AssignNewCvdWizardPresenter(serverIp, snapin, false, true, window, api, GetFileServices());
        }

        /// <summary>
        /// The time zone and the archive list are passed through as given, together with a fresh
        /// MachineNamePresenter.
        /// </summary>
        public IRevertWizardPresenter CreateRevertWizardPresenter(string serverIp, IManagementSnapin snapin,
                                                                  IManagementApi api, ManagementCvdInfo cvd,
                                                                  TimeZoneInfo timeZoneInfo,
                                                                  IList<ExtendedArchiveInfo> archives)
        {
            IRevertWizard window = ClientEnvironment.FormFactory.CreateRevertWizard();
            IMachineNamePresenter machineNamePresenter = new MachineNamePresenter(snapin, api, serverIp);

            return new RevertWizardPresenter(serverIp, snapin, window, api, cvd, timeZoneInfo, archives,
                                             machineNamePresenter);
        }

        /// <summary>
        /// The driver-library presenter is built by the caller, for example through
        /// CreateSetDriverLibraryWizardPresenter, and handed in ready-made. showAll is forwarded
        /// unchanged.
        /// </summary>
        public ICVDPropertiesWindowPresenter CreateCVDPropertiesWindowPresenter(string serverIp,
                                                                                IManagementSnapin snapin,
                                                                                IManagementApi api,
                                                                                ManagementCvdInfo cvd,
                                                                                bool showAll,
                                                                                IValidateAndExecuteWizardPresenter
                                                                                    setDriverLibraryPresenter)
        {
            ICvdPropertiesWindow window = ClientEnvironment.FormFactory.CreateCvdPropertiesWindow();

            return new CvdPropertiesWindowPresenter(serverIp, snapin, api, window, cvd, showAll,
                                                    setDriverLibraryPresenter);
        }

        /// <summary>
        /// Wraps a comment control the caller supplies for one CVD; no window is created.
        /// </summary>
        public ICVDCommentControlPresenter CreateCvdCommentControlPresenter(string serverIP,
                                                                            IManagementSnapin snapin,
                                                                            IManagementApi api,
                                                                            ICVDCommentControl control,
                                                                            ManagementCvdInfo cvd)
        {
            return new CVDCommentControlPresenter(serverIP, snapin, api, control, cvd);
        }

        /// <summary>
        /// The three program-files diff builders share one wizard window type and differ in the
        /// presenter class, chosen by the kind of ids being compared; this one takes PvdId values.
        /// </summary>
        public IReportWindowPresenter CreateCvdProgramFilesDiff(string serverIp, IManagementSnapin snapin,
                                                                IList<PvdId> cvdIds)
        {
            IProgramFileDiffWizard programFileDiffWizard = ClientEnvironment.FormFactory.CreateProgramsDiffWizard();
            return new CvdProgramFileDiffWizardPresenter(serverIp, snapin, programFileDiffWizard,
                                                         GetFileServices(), cvdIds);
        }

        /// <summary>
        /// Collection variant of the program-files diff: same wizard window, presenter built over
        /// CollectionId values.
        /// </summary>
        public IReportWindowPresenter CreateCollectionProgramFilesDiff(string serverIp, IManagementSnapin snapin,
                                                                       IList<CollectionId> collectionIds)
        {
            IProgramFileDiffWizard programFileDiffWizard = ClientEnvironment.FormFactory.CreateProgramsDiffWizard();
            return new CollectionProgramFileDiffWizardPresenter(serverIp, snapin, programFileDiffWizard,
                                                                GetFileServices(), collectionIds);
        }

        /// <summary>
        /// Device variant of the program-files diff: same wizard window, presenter built over
        /// ContainerId values.
        /// </summary>
        public IReportWindowPresenter CreateDeviceProgramFilesDiff(string serverIp, IManagementSnapin snapin,
                                                                   IList<ContainerId> containerIds)
        {
            IProgramFileDiffWizard programFileDiffWizard = ClientEnvironment.FormFactory.CreateProgramsDiffWizard();
            return new DeviceProgramFileDiffWizardPresenter(serverIp, snapin, programFileDiffWizard,
                                                            GetFileServices(),
                                                            containerIds);
        }

        /// <summary>
        /// Wraps a user binding control the caller supplies for one CVD.
        /// </summary>
        public ICvdUserBindingControlPresenter CreateCvdUserBindingControlPresenter(string serverIP,
                                                                                    IManagementSnapin snapin,
                                                                                    IManagementApi api,
                                                                                    ICvdUserBindingControl
                                                                                        cvdUserBindingControl,
                                                                                    ManagementCvdInfo cvd)
        {
            return new CvdUserBindingControlPresenter(serverIP, snapin, api, cvdUserBindingControl, cvd);
        }

        /// <summary>
        /// Capture wizard for one container; the presenter takes the window before the API.
        /// </summary>
        public ICaptureWizardPresenter CreateCaptureWizardPresenter(string serverIp, IManagementSnapin snapin,
                                                                    IManagementApi api, ContainerInfo container)
        {
            ICaptureWizard window = ClientEnvironment.FormFactory.CreateCaptureWizard();
            return new CaptureWizardPresenter(serverIp, snapin, window, api, container);
        }

        /// <summary>
        /// Unlike most builders here, the wizard window is supplied by the caller rather than
        /// created through FormFactory. The layer type and the invokedFromTasks flag are forwarded
        /// unchanged.
        /// </summary>
        public IRefCvdCaptureWizardPresenter CreateRefCvdCaptureWizardPresenter(string serverIp, IManagementSnapin snapin,
                                                                                IRefCvdCaptureWizard wizard,
                                                                                IManagementApi api,
                                                                                ManagementCvdInfo cvd,
                                                                                LayerType desiredLayerType,
                                                                                bool invokedFromTasks)
        {
            return new RefCvdCaptureWizardPresenter(serverIp, snapin, api, wizard, cvd, desiredLayerType,
                                                        invokedFromTasks);
        }

        /// <summary>
        /// Creates a new transferer bound to the given API and path; no window or presenter is
        /// involved.
        /// </summary>
        public IUsmtTransferer CreateUsmtTransferer(IManagementApi api, string usmtPath)
        {
            return new UsmtTransferer(api, usmtPath);
        }

        /// <summary>
        /// Builds a presenter with no window, only server, snapin and API.
        /// </summary>
        public IDeviceWakeupAndWaitPresenter CreateDeviceWakeupAndWaitPresenter(string serverIp, IManagementSnapin snapin,
                                                                                IManagementApi api)
        {
            return new DeviceWakeupAndWaitPresenter(serverIp, snapin, api);
        }

        /// <summary>
        /// Creates the standalone license window and its presenter, which takes the window last.
        /// </summary>
        public IMirageLicenseStandlonePresenter CreateMirageLicenseStandalonePresenter(string serverIp,
                                                                                       IManagementSnapin snapIn,
                                                                                       IManagementApi api)
        {
            IMirageLicenseStandaloneWindow window = ClientEnvironment.FormFactory.CreateMirageLicenseStandaloneWindow();
            return new MirageLicenseStandlonePresenter(serverIp, snapIn, api, window);
        }

        /// <summary>
        /// Shows a modal WPF message box with Yes and No buttons and a warning icon. The caption
        /// argument becomes the message text and title becomes the window title. The method returns
        /// true only when the result is Yes; any other result gives false.
        /// </summary>
        public bool ShowYesNoMessageBox(string caption, string title)
        {
            MessageBoxResult result = System.Windows.MessageBox.Show(caption, title, MessageBoxButton.YesNo,
                                                            MessageBoxImage.Warning);
            return result.Equals(MessageBoxResult.Yes);
        }

        /// <summary>
        /// Returns a new helper bound to the given API on every call.
        /// </summary>
        public ICollectionHelper CreateCollectionHelper(IManagementApi api)
        {
            return new CollectionHelper(api);
        }

        /// <summary>
        /// Builds the same window and presenter as CreateRunCvdIntegrityWizard; only the declared
        /// return type differs.
        /// </summary>
        public IReportWindowPresenter CreateRunCvdIntegrityReportWindowPresenter(string serverIP,
                                                                                 IManagementSnapin snapin,
                                                                                 IManagementApi managementApi,
                                                                                 Action afterClose)
        {
            IRunCvdIntegrityWizard window = ClientEnvironment.FormFactory.CreateRunCvdIntegrityReportWizard();
            return new RunCvdIntegrityWizardPresenter(serverIP, snapin, window, managementApi, afterClose);
        }

        /// <summary>
        /// Same construction as CreateRunCvdIntegrityReportWindowPresenter, exposed through the
        /// wizard presenter interface.
        /// </summary>
        public IRunCvdIntegrityWizardPresenter CreateRunCvdIntegrityWizard(string serverIP, IManagementSnapin snapin,
                                                                           IManagementApi managementApi,
                                                                           Action afterClose)
        {
            IRunCvdIntegrityWizard window = ClientEnvironment.FormFactory.CreateRunCvdIntegrityReportWizard();
            return new RunCvdIntegrityWizardPresenter(serverIP, snapin, window, managementApi, afterClose);
        }

        /// <summary>
        /// The provisioning wizard window is created inline as a constructor argument, with a fresh
        /// MachineNamePresenter and the shared file services.
        /// </summary>
        public IDeviceProvisioningWizardPresenter CreateDeviceProvisioningWizardPresenter(string serverIp,
                                                                                          IManagementSnapin snapin,
                                                                                          IManagementApi api)
        {
            IMachineNamePresenter machineNamePresenter = new MachineNamePresenter(snapin, api, serverIp);
            return new DeviceProvisioningWizardPresenter(serverIp, snapin,
                                                         ClientEnvironment.FormFactory.
                                                             CreateDeviceProvisioningWizard(), api, machineNamePresenter,
                                                         GetFileServices());
        }

        public IForceUploadWizardPresenter CreateForceUploadWizardPresenter(string serverIp,
                                                                            IManagementSnapin snapIn,
                                                                            IManagementApi managementApi,
                                                                            ContainerInfo container)
        {
            IForceUploadWizard window = ClientEnvironment.FormFactory.CreateForceUploadWizard();

            return new ForceUploadWizardPresenter(serverIp, snapIn, window, managementApi);
        }

        /// <summary>
        /// The window is created with no arguments. The device's container id and branchReflectorId
        /// are both handed to the presenter.
        /// </summary>
        public IPotentialBrsPresenter CreatePotentialBrsPresenter(IManagementSnapin snapin, string serverIp,
                                                                  IManagementApi api, ContainerId containerId,
                                                                  ContainerId branchReflectorId)
        {
            IPotentialBrsWindow window = ClientEnvironment.FormFactory.
                CreatePotentialBrsWindow();
            IPotentialBrsPresenter presenter = new PotentialBrsPresenter(serverIp, snapin, api, window, containerId,
                                                                         branchReflectorId);
            return presenter;
        }

        /// <summary>
        /// Exposes the OsFlowUtils instance created with this provider.
        /// </summary>
        public IOsFlowUtils OsFlowUtils 
        {
            get { return osFlowUtils; }
        }

        /// <summary>
        /// The alarm window is typed only as IManagementWindow. The presenter receives it along
        /// with the PvdId whose alarm it shows.
        /// </summary>
        public IShowAlarmWindowPresenter CreateShowAlarmWindowPresenter(IManagementSnapin snapin, string serverIp, IManagementApi api, PvdId pvdId)
        {
            IManagementWindow window = ClientEnvironment.FormFactory.CreateAlarmPropsWindow();
            IShowAlarmWindowPresenter presenter = new AlarmPropsWindowPresenter(serverIp, snapin, api,
                                                                                         window, pvdId);
            return presenter;
        }

    }
}
