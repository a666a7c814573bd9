/*
 * Holds process-wide static references to an environment provider, a form factory, a tree node
 * factory and an optional time zone manager, and passes caller arguments through to the provider
 * to build presenters, views, helpers and utilities. The setters must run first. Every other
 * member except FormFactory and NodeTypes dereferences the provider field, so it throws
 * NullReferenceException until SetProvider has supplied one. The one exception is
 * CreateTimeZoneManager once an override is set. FormFactory and NodeTypes simply return null
 * until set. Apart from two methods that reorder arguments, the only decision made here is
 * CreateTimeZoneManager preferring an explicitly set manager.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Helper;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Management.ClientCommon.Windows;
using Management.ClientCommon.Wizards;

namespace Management.ClientCommon
{
    public static class ClientEnvironment
    {
        /// <summary>
        /// Set by SetProvider and read by nearly every member below. Nothing here caches what it
        /// returns, so replacing it affects all later calls.
        /// </summary>
        private static IClientEnvironmentProvider provider;
        /// <summary>
        /// Written only by SetFormFactory and read only by the FormFactory property; no method here
        /// calls into it.
        /// </summary>
        private static IFormFactory formFactory;
        /// <summary>
        /// Assigned together with provider in SetProvider and exposed unchanged through NodeTypes.
        /// </summary>
        private static ITreeNodeFactory nodeTypes;
        /// <summary>
        /// Optional override for CreateTimeZoneManager. It stays null unless SetTimeZoneManager is
        /// called, and while it is null the provider is asked instead.
        /// </summary>
        private static ITimeZoneManager timeZoneManager = null;

        /// <summary>
        /// Overwrites both fields in one call, so a second call replaces the earlier pair. Passing
        /// null for either puts that field back into its unset state.
        /// </summary>
        public static void SetProvider(IClientEnvironmentProvider environmentProvider, ITreeNodeFactory nodeTypeFactory)
        {
            provider = environmentProvider;
            nodeTypes = nodeTypeFactory;
        }

        /// <summary>
        /// Independent of SetProvider, so the two setters can run in either order.
        /// </summary>
        public static void SetFormFactory(IFormFactory controlFactory)
        {
            formFactory = controlFactory;
        }

        /// <summary>
        /// Passing null removes the override, and CreateTimeZoneManager then falls back to the
        /// provider again.
        /// </summary>
        public static void SetTimeZoneManager(ITimeZoneManager timeZoneManager1)
        {
            timeZoneManager = timeZoneManager1;
        }

        /// <summary>
        /// Returns null until SetFormFactory has been called.
        /// </summary>
        public static IFormFactory FormFactory
        {
            get { return formFactory; }
        }

        /// <summary>
        /// Returns null until SetProvider has been called.
        /// </summary>
        public static ITreeNodeFactory NodeTypes
        {
            get { return nodeTypes; }
        }

        /// <summary>
        /// The null-coalescing operator returns the stored override without touching provider. For
        /// example, after SetTimeZoneManager(m) every call returns m, even with no provider set.
        /// Otherwise each call asks the provider again, and whether repeated calls yield the same
        /// object depends on the provider.
        /// </summary>
        public static ITimeZoneManager CreateTimeZoneManager()
        {
            return timeZoneManager ?? provider.CreateTimeZoneManager();            
        }

        /// <summary>
        /// Calls the provider's CreateInitSubviewStrategy on every access; no result is kept in
        /// this class.
        /// </summary>
        public static IInitSubviewStrategy InitSubviewStrategy()
        {
            return provider.CreateInitSubviewStrategy();
        }

        /// <summary>
        /// The filter is handed over exactly as given; this class neither checks nor applies it.
        /// </summary>
        public static ISimpleListSelectionWindowPresenter<BaseImageInfo> CreateBISelectionListPresenter(IManagementSnapin snapin, string serverIP, FilterExpression filter)
        {
            return provider.CreateBISelectionListPresenter(snapin, serverIP, filter);
        }

        /// <summary>
        /// Takes the same three arguments as the Reference variant below; only the provider method
        /// that receives them differs.
        /// </summary>
        public static IAssignBIWizardPresenter CreateAssignBIWizardPresenter(IManagementSnapin snapin, string serverIP, IManagementApi managementAPI)
        {
            return provider.CreateAssignBIWizardPresenter(snapin, serverIP, managementAPI);
        }

        /// <summary>
        /// Counterpart of CreateAssignBIWizardPresenter that forwards to the provider's separate
        /// Reference factory method.
        /// </summary>
        public static IAssignBIWizardPresenter CreateAssignBIWizardPresenterReference(IManagementSnapin snapin, string serverIP, IManagementApi managementAPI)
        {
            return provider.CreateAssignBIWizardPresenterReference(snapin, serverIP, managementAPI);
        }

        /// <summary>
        /// The public name and the provider method both say Modify, while the returned interface is
        /// the update-layers presenter.
        /// </summary>
        public static IUpdateLayersWizardPresenter CreateModifyLayersWizardPresenter(IManagementSnapin snapin, string serverIP, IManagementApi managementAPI)
        {
            return provider.CreateModifyLayersWizardPresenter(snapin, serverIP, managementAPI);
        }

        /// <summary>
        /// Reference counterpart of CreateModifyLayersWizardPresenter, with an identical parameter
        /// list.
        /// </summary>
        public static IUpdateLayersWizardPresenter CreateModifyLayersWizardPresenterReference(IManagementSnapin snapin, string serverIP, IManagementApi managementAPI)
        {
            return provider.CreateModifyLayersWizardPresenterReference(snapin, serverIP, managementAPI);
        }

        /// <summary>
        /// The onEnforce callback is passed through untouched. When or whether it runs is up to the
        /// returned presenter, not this class.
        /// </summary>
        public static IValidateAndExecuteWizardPresenter CreateEnforceBIPresenter(IManagementSnapin snapin, string serverIP, IManagementApi managementApi,
            Action onEnforce)
        {
            return provider.CreateEnforceBIPresenter(snapin, serverIP, managementApi, onEnforce);
        }

        /// <summary>
        /// Same shape as CreateEnforceBIPresenter, including the onEnforce callback, but routed to
        /// the provider's reference method.
        /// </summary>
        public static IValidateAndExecuteWizardPresenter CreateEnforceBIToReferencePresenter(IManagementSnapin snapin, string serverIP, IManagementApi managementApi,
            Action onEnforce)
        {
            return provider.CreateEnforceBIToReferencePresenter(snapin, serverIP, managementApi, onEnforce);
        }

        /// <summary>
        /// Passes the caller's existing validation page and validation control instances to the
        /// provider; nothing is created or checked here.
        /// </summary>
        public static IValidationPagePresenter CreateValidationPagePresenter(IManagementSnapin snapin, string serverIP, IBIAssignmentValidationPage biValidationPage,
                                                                             IAssignValidationControl assignValidationControl)
        {
            return provider.CreateValidationPagePresenter(snapin, serverIP, biValidationPage, assignValidationControl);
        }

        /// <summary>
        /// Unlike most methods here, serverIP comes before snapin. This matches the provider's
        /// order, so the arguments are forwarded without reordering.
        /// </summary>
        public static IValidationPageSupport CreateValidationPageSupport(string serverIP, IManagementSnapin snapin, IManagementApi api, IValidationPagePresenter validationPresenter)
        {
            return provider.CreateValidationPageSupport(serverIP, snapin, api, validationPresenter);
        }

        public static ISimpleCollectionListView CreateStaticCollectionListView(IManagementSnapin snapin, string serverIP)
        {
            return provider.CreateStaticCollectionListView(snapin, serverIP);
        }

        /// <summary>
        /// ownerWindow is an untyped object, forwarded unchanged; any interpretation of it happens
        /// in the provider.
        /// </summary>
        public static ISimpleListSelectionWindowPresenter<VolumeWithCvdCount> CreateVolumeSelectionListPresenter(IManagementSnapin snapin, string serverIP, Object ownerWindow)
        {
            return provider.CreateVolumeSelectionListPresenter(snapin, serverIP, ownerWindow);
        }

        public static ICreateReferenceCvdFromBIWizardPresenter CreateReferenceCvdFromBIWizardPresenter(IManagementSnapin snapin, string ip, IManagementApi api)
        {
            return provider.CreateReferenceCvdFromBIWizardPresenter(snapin, ip, api);
        }

        /// <summary>
        /// Unlike CreateVolumeSelectionListPresenter, this takes an existing list selection control
        /// instead of an owner window.
        /// </summary>
        public static IListSelectionPresenter<VolumeWithCvdCount> CreateVolumeListSelectionPresenter(IManagementSnapin snapin, string serverIP, IListSelectionControl control)
        {
            return provider.CreateVolumeListSelectionPresenter(snapin, serverIP, control);
        }

        /// <summary>
        /// The afterClose action goes to the provider unchanged, and this class never invokes it.
        /// </summary>
        public static IReportWindowPresenter CreateServerStorageReportWindowPresenter(IManagementSnapin snapin, string serverIP, Action afterClose)
        {
            return provider.CreateServerStorageReportWindowPresenter(snapin, serverIP, afterClose);
        }

        /// <summary>
        /// Takes serverIP first, unlike the neighbouring report methods. All seven arguments go on
        /// in the same order, including the report-name callback (string and DateTime in, string
        /// out), the caption and the includeModuleReport flag.
        /// </summary>
        public static IReportWindowPresenter CreateDryRunWithLayersWizardPresenter(string serverIP, IManagementSnapin snapin, Action afterClose,
            Func<string, DateTime, string> defaultReportName, string caption, GenerateReportAction generateReportAction, bool includeModuleReport)
        {
            return provider.CreateDryRunWithLayersWizardPresenter(serverIP, snapin, afterClose, defaultReportName, caption, generateReportAction, includeModuleReport);
        }

        public static IReportWindowPresenter CreateDeviceHardwareReportWindowPresenter(IManagementSnapin snapin, string serverIP, Action afterClose)
        {
            return provider.CreateDeviceHardwareReportWindowPresenter(snapin, serverIP, afterClose);
        }

        /// <summary>
        /// The public order is snapin then serverIP, but the provider method expects serverIP then
        /// snapin, so the two are swapped here. Because their types differ, a mismatch would fail
        /// to compile rather than pass silently.
        /// </summary>
        public static IReportWindowPresenter CreateRunCvdIntegrityReportWindowPresenter(IManagementSnapin snapin, string serverIP, IManagementApi managementApi,
            Action afterClose)
        {
            return provider.CreateRunCvdIntegrityReportWindowPresenter(serverIP, snapin, managementApi, afterClose);
        }

        /// <summary>
        /// Forwards to the provider's CreateRunCvdIntegrityWizard, a name without the Presenter
        /// suffix, and likewise swaps snapin and serverIP into the provider's order.
        /// </summary>
        public static IRunCvdIntegrityWizardPresenter CreateCvdIntegrityWizardPresenter(IManagementSnapin snapin, string serverIP, IManagementApi managementApi, Action afterClose)
        {
            return provider.CreateRunCvdIntegrityWizard(serverIP, snapin, managementApi, afterClose);
        }

        /// <summary>
        /// Arguments keep the caller's order (serverIP, api, snapin), which matches the provider's.
        /// </summary>
        public static IClusterConfigurationPresenter CreateClusterConfigurationPresenter(string serverIP, IManagementApi managementApi, IManagementSnapin snapin)
        {
            return provider.CreateClusterConfigurationPresenter(serverIP, managementApi, snapin);
        }

        /// <summary>
        /// The caller builds the license key control and supplies the BaseImageInfo; both are
        /// forwarded as they are.
        /// </summary>
        public static ILicenseKeyPresenter CreateLicenseKeyPresenter(string serverIP, IManagementApi managementApi, IManagementSnapin snapin, ILicenseKeyControl licenseKeyControl, BaseImageInfo biInfo)
        {
            return provider.CreateLicenseKeyPresenter(serverIP, managementApi, snapin, licenseKeyControl, biInfo);
        }

        /// <summary>
        /// The tree node comes first and is forwarded with the server context unchanged.
        /// </summary>
        public static IFolderPresenter CreateFolderPresenter(IManagementTreeNode node, string serverIP, IManagementApi managementApi, IManagementSnapin snapin)
        {
            return provider.CreateFolderPresenter(node, serverIP, managementApi, snapin);
        }

        /// <summary>
        /// Each call asks the provider again; this class keeps no copy of the returned services.
        /// </summary>
        public static IFileServices GetFileServices()
        {
            return provider.GetFileServices();
        }

        /// <summary>
        /// One of six ICvdsSelectionPresenter factories with identical parameters. Each maps to the
        /// provider method of the same name, so the variant is chosen solely by which method the
        /// caller invokes.
        /// </summary>
        public static ICvdsSelectionPresenter CreateAssignAppLayersCvdsSelectionPresenter(string serverIP, IManagementSnapin snapin, ICvdsSelectionControl cvdsSelectionControl)
        {
            return provider.CreateAssignAppLayersCvdsSelectionPresenter(serverIP, snapin, cvdsSelectionControl);
        }

        /// <summary>
        /// Combines the AssignAppLayers and Reference variants; the arguments are the same as for
        /// the other five.
        /// </summary>
        public static ICvdsSelectionPresenter CreateAssignAppLayersReferenceCvdsSelectionPresenter(string serverIP, IManagementSnapin snapin, ICvdsSelectionControl cvdsSelectionControl)
        {
            return provider.CreateAssignAppLayersReferenceCvdsSelectionPresenter(serverIP, snapin, cvdsSelectionControl);
        }

        public static ICvdsSelectionPresenter CreateCvdsSelectionPresenter(string serverIP, IManagementSnapin snapin, ICvdsSelectionControl cvdsSelectionControl)
        {
            return provider.CreateCvdsSelectionPresenter(serverIP, snapin, cvdsSelectionControl);
        }

        public static ICvdsSelectionPresenter CreateReferenceCvdsSelectionPresenter(string serverIP, IManagementSnapin snapin, ICvdsSelectionControl cvdsSelectionControl)
        {
            return provider.CreateReferenceCvdsSelectionPresenter(serverIP, snapin, cvdsSelectionControl);
        }

        /// <summary>
        /// The Migrate variant, with the same three arguments passed through.
        /// </summary>
        public static ICvdsSelectionPresenter CreateMigrateCvdsSelectionPresenter(string serverIP, IManagementSnapin snapin, ICvdsSelectionControl cvdsSelectionControl)
        {
            return provider.CreateMigrateCvdsSelectionPresenter(serverIP, snapin, cvdsSelectionControl);
        }

        public static ICvdsSelectionPresenter CreateAllCvdsSelectionPresenter(string serverIP, IManagementSnapin snapin, ICvdsSelectionControl cvdsSelectionControl)
        {
            return provider.CreateAllCvdsSelectionPresenter(serverIP, snapin, cvdsSelectionControl);
        }

        public static ICvdsSelectionPresenter CreateDataOnlyCvdsSelectionPresenter(string serverIP, IManagementSnapin snapin, ICvdsSelectionControl cvdsSelectionControl)
        {
            return provider.CreateDataOnlyCvdsSelectionPresenter(serverIP, snapin, cvdsSelectionControl);
        }

        /// <summary>
        /// Overload for a device container with an explicit RebaseWizardMode. The other overload
        /// starts from a CVD instead and takes no mode, and the C# compiler picks the matching
        /// provider overload from the argument types.
        /// </summary>
        public static IRebaseWizardPresenter CreateRebaseWizardPresenter(IManagementSnapin snapIn, IManagementApi managementApi, string serverIp, ContainerInfo container,
            RebaseWizardMode mode)
        {
            return provider.CreateRebaseWizardPresenter(snapIn, managementApi, serverIp, container, mode);
        }

        /// <summary>
        /// CVD-based overload that takes no mode argument.
        /// </summary>
        public static IRebaseWizardPresenter CreateRebaseWizardPresenter(IManagementSnapin snapIn, IManagementApi managementApi, string serverIp, ManagementCvdInfo cvd)
        {
            return provider.CreateRebaseWizardPresenter(snapIn, managementApi, serverIp, cvd);
        }

        public static IAssignValidationPresenter CreateAssignValidationPresenter(IManagementSnapin snapIn, string serverIp, IAssignValidationControl assignValidationControl)
        {
            return provider.CreateAssignValidationPresenter(snapIn, serverIp, assignValidationControl);
        }

        /// <summary>
        /// Needs only the snapin; no server address or API object is passed.
        /// </summary>
        public static IInProgressPresenter CreateInProgressPresenter(IManagementSnapin snapIn)
        {
            return provider.CreateInProgressPresenter(snapIn);
        }

        /// <summary>
        /// Both ownerWindow and the reference flag go to the provider unchanged.
        /// </summary>
        public static ISimpleListSelectionWindowPresenter<PolicyInfo> CreateAssignPolicyWindowPresenter(IManagementSnapin snapin, string serverIp, Object ownerWindow, bool reference)
        {
            return provider.CreateAssignPolicyWindowPresenter(snapin, serverIp, ownerWindow, reference);
        }

        public static ISimpleMultiListSelectionWindowPresenter<CollectionInfo> CreateStaticCollectionPresenter(IManagementSnapin snapin, string serverIP)
        {
            return provider.CreateStaticCollectionPresenter(snapin, serverIP);
        }

        /// <summary>
        /// All seven arguments, including both DesktopPolicy objects and the latest ImageVersion,
        /// are forwarded in order; none is checked here.
        /// </summary>
        public static IPolicyWindowPresenter CreatePolicyWindowPresenter(IManagementSnapin snapin, string serverIP, PolicyInfo policyInfo, DesktopPolicy desktopPolicy, DesktopPolicy factoryPolicy, ImageVersion latestVersion, PolicyWindowMode mode)
        {
            return provider.CreatePolicyWindowPresenter(snapin, serverIP, policyInfo, desktopPolicy, factoryPolicy, latestVersion, mode);
        }

        /// <summary>
        /// Maps to the provider's CreateCvdHistoryWindowPresenter; the public name drops "Window".
        /// </summary>
        public static ICvdHistoryWindowPresenter CreateCvdHistoryPresenter(IManagementSnapin snapin, string serverIP, IManagementApi managementApi, ManagementCvdInfo cvdInfo, bool reference)
        {
            return provider.CreateCvdHistoryWindowPresenter(snapin, serverIP, managementApi, cvdInfo, reference);
        }

        public static IBIPropertiesPresenter CreateBIPropertiesPresenter(IManagementSnapin snapin, string serverIP, IManagementApi api, BaseImageInfo bi)
        {
            return provider.CreateBIPropertiesPresenter(snapin, serverIP, api, bi);
        }

        public static IDevicePropertiesPresenter CreateDevicePropertiesPresenter(IManagementSnapin snapin, string serverIP, IManagementApi api,
            ContainerId containerID, bool showProgramFiles)
        {
            return provider.CreateDevicePropertiesPresenter(snapin, serverIP, api, containerID, showProgramFiles);
        }

        /// <summary>
        /// Overload driven by a RestoreWizardMode. The next overload takes a specific container
        /// instead, and overload resolution on the last argument selects the provider method.
        /// </summary>
        public static IRestoreWizardPresenter CreateRestoreWizardPresenter(string serverIp, IManagementSnapin snapin, IManagementApi api,
            RestoreWizardMode restoreMode)
        {
            return provider.CreateRestoreWizardPresenter(serverIp, snapin, api, restoreMode);
        }
        
        /// <summary>
        /// Container-based overload of the restore wizard factory.
        /// </summary>
        public static IRestoreWizardPresenter CreateRestoreWizardPresenter(string serverIp, IManagementSnapin snapin, IManagementApi api,
            ContainerInfo container)
        {
            return provider.CreateRestoreWizardPresenter(serverIp, snapin, api, container);
        }

        public static IBiRulesWizardPresenter CreateBIRulesWizardPresenter(string serverIp, IManagementSnapin snapin, 
            IManagementApi api, BIRulesDetailsInfo biRulesDetailsInfo)
        {
            return provider.CreateBIRulesWizardPresenter(serverIp, snapin, api, biRulesDetailsInfo);
        }

        /// <summary>
        /// The reference flag is forwarded unchanged. The mass variant below has no such flag.
        /// </summary>
        public static IAssignNewCvdWizardPresenter CreateAssignNewCvdWizardPresenter(string serverIp, IManagementSnapin snapin, 
            IManagementApi api, bool reference)
        {
            return provider.CreateAssignNewCvdWizardPresenter(serverIp, snapin, api, reference);
        }

        /// <summary>
        /// Takes only server, snapin and API, with no reference flag.
        /// </summary>
        public static IAssignNewCvdWizardPresenter CreateAssignNewMassCvdWizardPresenter(string serverIp, IManagementSnapin snapin, 
            IManagementApi api)
        {
            return provider.CreateAssignNewMassCvdWizardPresenter(serverIp, snapin, api);
        }

        /// <summary>
        /// The time zone and archive list are passed as the same references the caller holds; this
        /// class neither copies nor filters them.
        /// </summary>
        public static IRevertWizardPresenter CreateRevertWizardPresenter(string serverIp, IManagementSnapin snapin,
            IManagementApi api, ManagementCvdInfo cvd, TimeZoneInfo timeZoneInfo, IList<ExtendedArchiveInfo> archives)
        {
            return provider.CreateRevertWizardPresenter(serverIp, snapin, api, cvd, timeZoneInfo, archives);
        }

        /// <summary>
        /// setDriverLibraryPresenter is a presenter the caller has already built, such as one
        /// returned by CreateSetDriverLibraryWizardPresenter, whose return type matches. It is
        /// handed on together with the showAll flag.
        /// </summary>
        public static ICVDPropertiesWindowPresenter CreateCVDPropertiesWindowPresenter(string serverIp,
            IManagementSnapin snapin, IManagementApi api, ManagementCvdInfo cvd, bool showAll, IValidateAndExecuteWizardPresenter setDriverLibraryPresenter)
        {
            return provider.CreateCVDPropertiesWindowPresenter(serverIp, snapin, api, cvd, showAll, setDriverLibraryPresenter);
        }

        public static ICVDCommentControlPresenter CreateCvdCommentControlPresenter(string serverIP, 
            IManagementSnapin snapin, IManagementApi api, ICVDCommentControl control, ManagementCvdInfo cvd)
        {
            return provider.CreateCvdCommentControlPresenter(serverIP, snapin, api, control, cvd);
        }

        public static ISimpleMultiListSelectionWindowPresenter<DriverInfo> CreateDriverSelectionListPresenter(IManagementSnapin snapin, string serverIp)
        {
            return provider.CreateDriverSelectionListPresenter(snapin, serverIp);
        }

        /// <summary>
        /// Takes only a display name and a tag object, with no server or snapin context.
        /// </summary>
        public static ICheckBoxTreeViewItem CreateCheckBoxTreeItem(string name, object tag)
        {
            return provider.CreateCheckBoxTreeItem(name, tag);
        }

        public static IProfileWindowPresenter CreateProfileWindowPresenter(string serverIP, IManagementSnapin snapin)
        {
            return provider.CreateProfileWindowPresenter(serverIP, snapin);
        }

        public static IFolderSelectionWindowPresenter CreateFolderSelectionWindowPresenter(string serverIp, IManagementSnapin snapin)
        {
            return provider.CreateFolderSelectionWindowPresenter(serverIp, snapin);
        }

        public static ILayerUpgradePresenter CreateLayerUpgradePresenter(IManagementSnapin snapin, string serverIP, IManagementApi api)
        {
            return provider.CreateLayerUpgradePresenter(snapin, serverIP, api);
        }

        /// <summary>
        /// afterCommitAction is forwarded untouched. The ForReference variant below differs only in
        /// the provider method it calls.
        /// </summary>
        public static IValidateAndExecuteWizardPresenter CreateSetDriverLibraryWizardPresenter(IManagementSnapin snapin,
            string serverIP, IManagementApi managementAPI, Action afterCommitAction)
        {
            return provider.CreateSetDriverLibraryWizardPresenter(snapin, serverIP, managementAPI, afterCommitAction);
        }

        public static IValidateAndExecuteWizardPresenter CreateSetDriverLibraryForReferenceWizardPresenter(IManagementSnapin snapin,
            string serverIP, IManagementApi managementAPI, Action afterCommitAction)
        {
            return provider.CreateSetDriverLibraryForReferenceWizardPresenter(snapin, serverIP, managementAPI, afterCommitAction);
        }

        /// <summary>
        /// Nothing is returned, and neither window is checked for null here; how ownership is set
        /// up is entirely the provider's doing.
        /// </summary>
        public static void SetWindowOwner(IManagementWindow child, IManagementWindow parent)
        {
            provider.SetWindowOwner(child, parent);
        }

        /// <summary>
        /// The three ProgramFilesDiff factories share one shape. They differ only in the ID type in
        /// the list: CVD, collection or device IDs.
        /// </summary>
        public static IReportWindowPresenter CreateCvdProgramFilesDiff(string serverIp, IManagementSnapin snapin, IList<PvdId> cvdIds)
        {
            return provider.CreateCvdProgramFilesDiff(serverIp, snapin, cvdIds);
        }

        public static IReportWindowPresenter CreateCollectionProgramFilesDiff(string serverIp, IManagementSnapin snapin, IList<CollectionId> collectionIds)
        {
            return provider.CreateCollectionProgramFilesDiff(serverIp, snapin, collectionIds);
        }

        public static IReportWindowPresenter CreateDeviceProgramFilesDiff(string serverIp, IManagementSnapin snapin, IList<ContainerId> deviceIds)
        {
            return provider.CreateDeviceProgramFilesDiff(serverIp, snapin, deviceIds);
        }

        /// <summary>
        /// The caller-built user binding control and the CVD are forwarded together with the server
        /// context.
        /// </summary>
        public static ICvdUserBindingControlPresenter CreateCvdUserBindingControlPresenter(string serverIP, IManagementSnapin snapin, IManagementApi api, ICvdUserBindingControl cvdUserBindingControl, ManagementCvdInfo cvd)
        {
            return provider.CreateCvdUserBindingControlPresenter(serverIP, snapin, api, cvdUserBindingControl, cvd);
        }

        public static ICaptureWizardPresenter CreateCaptureWizardPresenter(string serverIp, IManagementSnapin snapin,
            IManagementApi api, ContainerInfo container)
        {
            // Forwards server, snapin, API and container in the caller's order.
            return provider.CreateCaptureWizardPresenter(serverIp,snapin,api,container);
        }

        /// <summary>
        /// All seven arguments are forwarded in order, including the caller's wizard instance, the
        /// layer type and the invokedFromTasks flag.
        /// </summary>
        public static IRefCvdCaptureWizardPresenter CreateRefCvdCaptureWizardPresenter(string serverIp, IManagementSnapin snapin, IRefCvdCaptureWizard wizard, IManagementApi api, ManagementCvdInfo selectedCvd, LayerType layerType, bool invokedFromTasks)
        {
            return provider.CreateRefCvdCaptureWizardPresenter(serverIp, snapin, wizard, api, selectedCvd, layerType, invokedFromTasks);
        }

        /// <summary>
        /// Needs only an API object and a path string; no server address or snapin is involved.
        /// </summary>
        public static IUsmtTransferer CreateUsmtTransferer(IManagementApi api, string usmtPath)
        {
            return provider.CreateUsmtTransferer(api, usmtPath);
        }

        public static IDeviceWakeupAndWaitPresenter CreateDeviceWakeupAndWaitPresenter(string serverIp, IManagementSnapin snapin,
            IManagementApi api)
        {
            return provider.CreateDeviceWakeupAndWaitPresenter(serverIp, snapin, api);
        }

        public static IDeviceProvisioningWizardPresenter CreateDeviceProvisioningWizardPresenter(string serverIp,IManagementSnapin snapin, IManagementApi api)
        {
            return provider.CreateDeviceProvisioningWizardPresenter(serverIp, snapin, api);
        }

        /// <summary>
        /// The container argument comes last, matching the provider's order.
        /// </summary>
        public static IForceUploadWizardPresenter CreateForceUploadWizardPresenter(string serverIp, IManagementSnapin snapIn, 
            IManagementApi managementApi, ContainerInfo container)
        {
            return provider.CreateForceUploadWizardPresenter(serverIp, snapIn, managementApi, container);
        }

        public static IMirageLicenseStandlonePresenter CreateMirageLicenseStandalonePresenter(string serverIp, IManagementSnapin snapIn, IManagementApi api)
        {
            return provider.CreateMirageLicenseStandalonePresenter(serverIp, snapIn, api);
        }

        /// <summary>
        /// Returns the provider's bool answer directly. The argument named caption is passed first
        /// and title second, in the provider's order.
        /// </summary>
        public static bool ShowYesNoMessageBox(string caption, string title)
        {
            return provider.ShowYesNoMessageBox(caption, title);
        }

        /// <summary>
        /// Takes only the API object.
        /// </summary>
        public static ICollectionHelper CreateCollectionHelper(IManagementApi api)
        {
            return provider.CreateCollectionHelper(api);
        }

        /// <summary>
        /// Takes two ContainerId values, the device and then the branch reflector, and forwards
        /// them in that order. Because both have the same type, swapping them at a call site would
        /// not be caught by the compiler.
        /// </summary>
        public static IPotentialBrsPresenter CreatePotentialBrsPresenter(IManagementSnapin snapin, string serverIp, IManagementApi api, ContainerId deviceId,
            ContainerId branchReflectorId)
        {
            return provider.CreatePotentialBrsPresenter(snapin, serverIp, api, deviceId, branchReflectorId);
        }

        /// <summary>
        /// Read-through property: each access reads provider.OsFlowUtils, so it follows the current
        /// provider and throws if none has been set.
        /// </summary>
        public static IOsFlowUtils OsFlowUtils
        {
            get { return provider.OsFlowUtils; }
        }

        /// <summary>
        /// The PvdId goes to the provider along with the server context.
        /// </summary>
        public static IShowAlarmWindowPresenter CreateShowAlarmWindowPresenter(IManagementSnapin snapin, string serverIp, IManagementApi api, PvdId pvdId)
        {
            return provider.CreateShowAlarmWindowPresenter(snapin, serverIp, api, pvdId);
        }
    }
}
