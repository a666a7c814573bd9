/*
 * Factory that a client environment implements so shared presenter code can get timers,
 * presenters, views, file services and helpers without a concrete UI type. Most members take the
 * server IP string and the owning IManagementSnapin, and many also take an IManagementApi, so the
 * caller names the target server on every call. Several operations come as named pairs, one plain
 * and one with Reference in its name, and each such pair has the same parameter list; other
 * operations take a bool reference flag instead. Besides factories, it offers window ownership, a
 * yes/no prompt, file services and OS-flow utilities.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Helper;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Management.ClientCommon.Windows;
using Management.ClientCommon.Wizards;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Management.ClientCommon {
    /// <summary>
    /// Every Create… member returns its interface directly rather than a task, so the object is
    /// ready when the call returns. Where a member has a default parameter, callers may leave it
    /// out.
    /// </summary>
    public interface IClientEnvironmentProvider {
        /// <summary>
        /// Timers can use different notions of time on different environments. The ITimeZoneManager interface allows to specify the time format per management user.
        /// </summary>
        ITimeZoneManager CreateTimeZoneManager();

        /// <summary>
        /// Creates the sub-views initialization strategy for the current environment.
        /// </summary>
        IInitSubviewStrategy CreateInitSubviewStrategy();

        /// <summary>
        /// Returns an initialized windows presenter for Simple list windows
        /// </summary>
        /// <param name="snapin">The parent snapin</param>
        /// <param name="serverIP">server</param>
        /// <returns>a configured presenter ready for use</returns>
        ISimpleListSelectionWindowPresenter<BaseImageInfo> CreateBISelectionListPresenter(IManagementSnapin snapin, string serverIP, FilterExpression filter = null);

        /// <summary>
        /// Unlike the base-image list factory above, this one takes an ownerWindow typed as object,
        /// which leaves the window type to the environment. Its presenter lists VolumeWithCvdCount
        /// items.
        /// </summary>
        ISimpleListSelectionWindowPresenter<VolumeWithCvdCount> CreateVolumeSelectionListPresenter(
            IManagementSnapin snapin,
            string serverIP,
            object ownerWindow);

        /// <summary>
        /// Plain form of a pair; the Reference form below takes the same three arguments and
        /// returns the same IAssignBIWizardPresenter, so callers choose by method alone.
        /// </summary>
        IAssignBIWizardPresenter CreateAssignBIWizardPresenter(IManagementSnapin snapin, string serverIP, IManagementApi managementAPI);
        IAssignBIWizardPresenter CreateAssignBIWizardPresenterReference(IManagementSnapin snapin, string serverIP, IManagementApi managementAPI);

        /// <summary>
        /// Same pairing as the assign wizard: the Reference form on the next line has the same
        /// parameters and also returns IUpdateLayersWizardPresenter.
        /// </summary>
        IUpdateLayersWizardPresenter CreateModifyLayersWizardPresenter(IManagementSnapin snapin, string serverIP, IManagementApi managementApi);
        
        IUpdateLayersWizardPresenter CreateModifyLayersWizardPresenterReference(IManagementSnapin snapin, string serverIP, IManagementApi managementAPI);
        /// <summary>
        /// onEnforce is an Action handed in by the caller. Both enforce factories return
        /// IValidateAndExecuteWizardPresenter, the same type the set-driver-library factories
        /// return, so one piece of calling code can drive any of them.
        /// </summary>
        IValidateAndExecuteWizardPresenter CreateEnforceBIPresenter(IManagementSnapin snapin, string serverIP, IManagementApi managementApi, Action onEnforce);
        IValidateAndExecuteWizardPresenter CreateEnforceBIToReferencePresenter(IManagementSnapin snapin, string serverIP, IManagementApi managementApi, Action onEnforce);

        /// <summary>
        /// Returns a view rather than a presenter; CreateStaticCollectionPresenter below returns a
        /// multi-selection window presenter over CollectionInfo instead.
        /// </summary>
        ISimpleCollectionListView CreateStaticCollectionListView(IManagementSnapin snapin, string serverIP);
        /// <summary>
        /// The caller builds the validation page and control first and passes them in; the
        /// presenter returned here is then the input that CreateValidationPageSupport needs, so
        /// this call comes first.
        /// </summary>
        IValidationPagePresenter CreateValidationPagePresenter(IManagementSnapin snapin, string serverIP, IBIAssignmentValidationPage biValidationPage, IAssignValidationControl assignValidationControl);
        /// <summary>
        /// Argument order differs from the line above: serverIP comes before snapin here, so
        /// positional calls must follow each signature exactly.
        /// </summary>
        IValidationPageSupport CreateValidationPageSupport(string serverIP, IManagementSnapin snapin, IManagementApi api, IValidationPagePresenter validationPresenter);

        ICreateReferenceCvdFromBIWizardPresenter CreateReferenceCvdFromBIWizardPresenter(IManagementSnapin snapin, string ip, IManagementApi api);
        /// <summary>
        /// Unlike CreateVolumeSelectionListPresenter, this one takes an existing
        /// IListSelectionControl and returns a list-selection presenter, not a window presenter.
        /// </summary>
        IListSelectionPresenter<VolumeWithCvdCount> CreateVolumeListSelectionPresenter(IManagementSnapin snapin, string serverIP, IListSelectionControl control);
        /// <summary>
        /// afterClose is an Action given to the report window presenter; the other two report
        /// factories here take the same kind of callback.
        /// </summary>
        IReportWindowPresenter CreateServerStorageReportWindowPresenter(IManagementSnapin snapin, string serverIP, Action afterClose);
        /// <summary>
        /// The only report factory here that takes a reportName Func from a string and a DateTime
        /// to a string, a GenerateReportAction for the report content, a caption and an
        /// includeModuleReport flag. Its serverIP comes before snapin.
        /// </summary>
        IReportWindowPresenter CreateDryRunWithLayersWizardPresenter(string serverIP, IManagementSnapin snapin, Action afterClose, Func<string, DateTime, string> reportName, string caption, GenerateReportAction generateReportAction, bool includeModuleReport);
        IReportWindowPresenter CreateDeviceHardwareReportWindowPresenter(IManagementSnapin snapin, string serverIP, Action afterClose);

        /// <summary>
        /// This factory and the two below take serverIP, then the API, then the snapin, which is a
        /// different order from most factories in this interface.
        /// </summary>
        IClusterConfigurationPresenter CreateClusterConfigurationPresenter(string serverIP, IManagementApi managementApi, IManagementSnapin snapin);
        /// <summary>
        /// Also takes the ILicenseKeyControl to drive and the BaseImageInfo it concerns.
        /// </summary>
        ILicenseKeyPresenter CreateLicenseKeyPresenter(string serverIP, IManagementApi managementApi, IManagementSnapin snapin, ILicenseKeyControl licenseKeyControl, BaseImageInfo biInfo);
        /// <summary>
        /// Takes the IManagementTreeNode ahead of the usual server, API and snapin arguments.
        /// </summary>
        IFolderPresenter CreateFolderPresenter(IManagementTreeNode node, string serverIP, IManagementApi managementApi, IManagementSnapin snapin);

        /// <summary>
        /// A getter rather than a Create method; the IFileServices it returns opens URIs and HTML
        /// or CSV byte arrays and writes named files.
        /// </summary>
        IFileServices GetFileServices();
        
        /// <summary>
        /// Creates an initialized cvds selection presenter for assigning application layers.
        /// </summary>
        /// <param name="serverIP">server</param>
        /// <param name="snapin">the current snapin</param>
        /// <param name="cvdsSelectionControl">The control object</param>
        /// <returns>The cvds selection presenter</returns>
        ICvdsSelectionPresenter CreateAssignAppLayersCvdsSelectionPresenter(string serverIP, IManagementSnapin snapin, ICvdsSelectionControl cvdsSelectionControl);

        /// <summary>
        /// Creates an initialized reference cvds selection presenter for assigning application layers.
        /// </summary>
        /// <param name="serverIP">server</param>
        /// <param name="snapin">the current snapin</param>
        /// <param name="cvdsSelectionControl">The control object</param>
        /// <returns>The cvds selection presenter</returns>
        ICvdsSelectionPresenter CreateAssignAppLayersReferenceCvdsSelectionPresenter(string serverIP, IManagementSnapin snapin, ICvdsSelectionControl cvdsSelectionControl);

        /// <summary>
        /// Creates an initialized cvds selection presenter for setting driver libraries.
        /// </summary>
        /// <param name="serverIP">server</param>
        /// <param name="snapin">the current snapin</param>
        /// <param name="cvdsSelectionControl">The control object</param>
        /// <returns>The cvds selection presenter</returns>
        ICvdsSelectionPresenter CreateCvdsSelectionPresenter(string serverIP, IManagementSnapin snapin, ICvdsSelectionControl cvdsSelectionControl);

        /// <summary>
        /// Creates an initialized reference cvds selection presenter for setting driver libraries.
        /// </summary>
        /// <param name="serverIP">server</param>
        /// <param name="snapin">the current snapin</param>
        /// <param name="cvdsSelectionControl">The control object</param>
        /// <returns>The cvds selection presenter</returns>
        ICvdsSelectionPresenter CreateReferenceCvdsSelectionPresenter(string serverIP, IManagementSnapin snapin, ICvdsSelectionControl cvdsSelectionControl);

        /// <summary>
        /// Creates an initialized cvds selection presenter for migrating cvds.
        /// </summary>
        /// <param name="serverIP">server</param>
        /// <param name="snapin">the current snapin</param>
        /// <param name="cvdsSelectionControl">The control object</param>
        /// <returns>The cvds selection presenter</returns>
        ICvdsSelectionPresenter CreateMigrateCvdsSelectionPresenter(string serverIP, IManagementSnapin snapin, ICvdsSelectionControl cvdsSelectionControl);
        
        /// <summary>
        /// Two more cvds-selection factories with the same three parameters as those above, so any
        /// of them can back the same ICvdsSelectionControl type.
        /// </summary>
        ICvdsSelectionPresenter CreateAllCvdsSelectionPresenter(string serverIP, IManagementSnapin snapin, ICvdsSelectionControl cvdsSelectionControl);
        ICvdsSelectionPresenter CreateDataOnlyCvdsSelectionPresenter(string serverIP, IManagementSnapin snapin, ICvdsSelectionControl cvdsSelectionControl);

        /// <summary>
        /// Creates an initialized presenter for doing rebase on a container
        /// </summary>
        IRebaseWizardPresenter CreateRebaseWizardPresenter(IManagementSnapin snapIn, IManagementApi managementApi, string serverIp, ContainerInfo container, RebaseWizardMode mode);
        /// <summary>
        /// Overload for a single ManagementCvdInfo; unlike the ContainerInfo overload, it takes no
        /// RebaseWizardMode.
        /// </summary>
        IRebaseWizardPresenter CreateRebaseWizardPresenter(IManagementSnapin snapIn, IManagementApi managementApi, string serverIp, ManagementCvdInfo cvd);
        /// <summary>
        /// Takes an existing IAssignValidationControl, which the caller creates before this call.
        /// </summary>
        IAssignValidationPresenter CreateAssignValidationPresenter(IManagementSnapin snapIn, string serverIp, IAssignValidationControl assignValidationControl);
        /// <summary>
        /// Needs only the snapin: no server IP and no API.
        /// </summary>
        IInProgressPresenter CreateInProgressPresenter(IManagementSnapin snapIn);
        /// <summary>
        /// ownerWindow is typed as object. Here a bool reference flag picks the variant instead of
        /// a separate Reference method.
        /// </summary>
        ISimpleListSelectionWindowPresenter<PolicyInfo> CreateAssignPolicyWindowPresenter(IManagementSnapin snapin, string serverIp, object ownerWindow, bool reference);

        ISimpleMultiListSelectionWindowPresenter<CollectionInfo> CreateStaticCollectionPresenter(IManagementSnapin snapin, string serverIP);
        /// <summary>
        /// Takes two DesktopPolicy values, desktopPolicy and factoryPolicy, along with the latest
        /// ImageVersion and a PolicyWindowMode.
        /// </summary>
        IPolicyWindowPresenter CreatePolicyWindowPresenter(IManagementSnapin snapin, string serverIP, PolicyInfo policyInfo, DesktopPolicy desktopPolicy, DesktopPolicy factoryPolicy, ImageVersion latestVersion, PolicyWindowMode mode);
        /// <summary>
        /// The bool reference flag selects the variant, as in the policy window factory.
        /// </summary>
        ICvdHistoryWindowPresenter CreateCvdHistoryWindowPresenter(IManagementSnapin snapin, string serverIP, IManagementApi managementApi, ManagementCvdInfo cvdInfo, bool reference);
        IBIPropertiesPresenter CreateBIPropertiesPresenter(IManagementSnapin snapin, string serverIP, IManagementApi api, BaseImageInfo bi);
        /// <summary>
        /// showProgramFiles defaults to true, so callers that leave it out get the program files
        /// shown.
        /// </summary>
        IDevicePropertiesPresenter CreateDevicePropertiesPresenter(IManagementSnapin snapin, string serverIP, IManagementApi api, ContainerId containerID, bool showProgramFiles = true);
        /// <summary>
        /// Overloads: this one is chosen by RestoreWizardMode, the next by a ContainerInfo.
        /// </summary>
        IRestoreWizardPresenter CreateRestoreWizardPresenter(string serverIp, IManagementSnapin snapin, IManagementApi api, RestoreWizardMode restoreMode);
        IRestoreWizardPresenter CreateRestoreWizardPresenter(string serverIp, IManagementSnapin snapin, IManagementApi api, ContainerInfo container);
        IBiRulesWizardPresenter CreateBIRulesWizardPresenter(string serverIp, IManagementSnapin snapin, IManagementApi api, BIRulesDetailsInfo biRulesDetailsInfo);
        /// <summary>
        /// A bool reference flag picks the variant here; the mass variant on the next line has no
        /// such flag.
        /// </summary>
        IAssignNewCvdWizardPresenter CreateAssignNewCvdWizardPresenter(string serverIp, IManagementSnapin snapin, IManagementApi api, bool reference);
        IAssignNewCvdWizardPresenter CreateAssignNewMassCvdWizardPresenter(string serverIp, IManagementSnapin snapin, IManagementApi api);
        /// <summary>
        /// The caller supplies the TimeZoneInfo and the archive list, so the presenter does not
        /// fetch them itself through this call.
        /// </summary>
        IRevertWizardPresenter CreateRevertWizardPresenter(string serverIp, IManagementSnapin snapin, IManagementApi api, ManagementCvdInfo cvd, TimeZoneInfo timeZoneInfo, IList<ExtendedArchiveInfo> archives);
        /// <summary>
        /// Receives an already created IValidateAndExecuteWizardPresenter for setting the driver
        /// library, for example one from CreateSetDriverLibraryWizardPresenter, so callers create
        /// that presenter first. showAll is passed as a bool.
        /// </summary>
        ICVDPropertiesWindowPresenter CreateCVDPropertiesWindowPresenter(string serverIp, IManagementSnapin snapin, IManagementApi api, ManagementCvdInfo cvd, bool showAll, IValidateAndExecuteWizardPresenter setDriverLibraryPresenter);
        /// <summary>
        /// Takes the ICVDCommentControl to drive and the ManagementCvdInfo whose comment it
        /// handles.
        /// </summary>
        ICVDCommentControlPresenter CreateCvdCommentControlPresenter(string serverIP, IManagementSnapin snapin, IManagementApi api, ICVDCommentControl control, ManagementCvdInfo cvd);

        /// <summary>
        /// Multi-selection window presenter over DriverInfo items.
        /// </summary>
        ISimpleMultiListSelectionWindowPresenter<DriverInfo> CreateDriverSelectionListPresenter(IManagementSnapin snapin, string serverIP);
        /// <summary>
        /// Builds a check-box tree item from a name and a tag object of any type.
        /// </summary>
        ICheckBoxTreeViewItem CreateCheckBoxTreeItem(string name, object tag);
        IProfileWindowPresenter CreateProfileWindowPresenter(string serverIP, IManagementSnapin snapin);
        /// <summary>
        /// Takes serverIp before snapin.
        /// </summary>
        IFolderSelectionWindowPresenter CreateFolderSelectionWindowPresenter(string serverIp, IManagementSnapin snapin);
        /// <summary>
        /// Creates a layer upgrade presenter
        /// </summary>
        ILayerUpgradePresenter CreateLayerUpgradePresenter(IManagementSnapin snapin, string serverIP, IManagementApi api);
        /// <summary>
        /// Plain and ForReference set-driver-library factories share this parameter list;
        /// afterCommitAction is an Action handed in by the caller.
        /// </summary>
        IValidateAndExecuteWizardPresenter CreateSetDriverLibraryWizardPresenter(IManagementSnapin snapin, string serverIP, IManagementApi managementAPI, Action afterCommitAction);
        IValidateAndExecuteWizardPresenter CreateSetDriverLibraryForReferenceWizardPresenter(IManagementSnapin snapin, string serverIP, IManagementApi managementAPI, Action afterCommitAction);
        /// <summary>
        /// Links a child IManagementWindow to a parent IManagementWindow; nothing is returned.
        /// </summary>
        void SetWindowOwner(IManagementWindow child, IManagementWindow parent);
        /// <summary>
        /// Three program-files diff report factories that differ only in the id list type: PvdId,
        /// CollectionId or ContainerId.
        /// </summary>
        IReportWindowPresenter CreateCvdProgramFilesDiff(string serverIp, IManagementSnapin snapin, IList<PvdId> cvdIds);
        IReportWindowPresenter CreateCollectionProgramFilesDiff(string serverIp, IManagementSnapin snapin, IList<CollectionId> collectionIds);
        IReportWindowPresenter CreateDeviceProgramFilesDiff(string serverIp, IManagementSnapin snapin, IList<ContainerId> deviceIds);
        /// <summary>
        /// Takes the ICvdUserBindingControl from the Controls namespace and the CVD it binds.
        /// </summary>
        ICvdUserBindingControlPresenter CreateCvdUserBindingControlPresenter(string serverIP, IManagementSnapin snapin, IManagementApi api, Controls.ICvdUserBindingControl cvdUserBindingControl, ManagementCvdInfo cvd);
        ICaptureWizardPresenter CreateCaptureWizardPresenter(string serverIp, IManagementSnapin snapin, IManagementApi api, ContainerInfo container);
        /// <summary>
        /// Takes the wizard object itself, the selected CVD, the desired LayerType and a flag for
        /// whether it was invoked from tasks.
        /// </summary>
        IRefCvdCaptureWizardPresenter CreateRefCvdCaptureWizardPresenter(string serverIp, IManagementSnapin snapin, Management.ClientCommon.Wizards.IRefCvdCaptureWizard wizard, IManagementApi api, ManagementCvdInfo selectedCvd, LayerType desiredLayerType,bool invokedFromTasks);
        /// <summary>
        /// Needs the API and a usmtPath string, but no server IP and no snapin.
        /// </summary>
        IUsmtTransferer CreateUsmtTransferer(IManagementApi api, string usmtPath);
        IDeviceWakeupAndWaitPresenter CreateDeviceWakeupAndWaitPresenter(string serverIp, IManagementSnapin snapin, IManagementApi api);

        /// <summary>
        /// The integrity report presenter and the integrity wizard on the next line take the same
        /// four parameters.
        /// </summary>
        IReportWindowPresenter CreateRunCvdIntegrityReportWindowPresenter(string serverIP, IManagementSnapin snapin, IManagementApi managementApi, Action afterClose);

        IRunCvdIntegrityWizardPresenter CreateRunCvdIntegrityWizard(string serverIP, IManagementSnapin snapin, IManagementApi managementApi, Action afterClose);
        
        IDeviceProvisioningWizardPresenter CreateDeviceProvisioningWizardPresenter(string serverIp, IManagementSnapin snapin, IManagementApi api);
        /// <summary>
        /// Works on one ContainerInfo, like the capture wizard and the container restore overload.
        /// </summary>
        IForceUploadWizardPresenter CreateForceUploadWizardPresenter(string serverIp, IManagementSnapin snapIn, IManagementApi managementApi, ContainerInfo container);
        IMirageLicenseStandlonePresenter CreateMirageLicenseStandalonePresenter(string serverIp, IManagementSnapin snapIn, IManagementApi api);
        /// <summary>
        /// Returns the answer as a bool; caption comes before title.
        /// </summary>
        bool ShowYesNoMessageBox(string caption, string title);
        /// <summary>
        /// Needs only the API, with no server IP and no snapin.
        /// </summary>
        ICollectionHelper CreateCollectionHelper(IManagementApi api);
        /// <summary>
        /// Takes two ContainerIds: the device's id and a branchReflectorId.
        /// </summary>
        IPotentialBrsPresenter CreatePotentialBrsPresenter(IManagementSnapin snapin, string serverIp, IManagementApi api, ContainerId containerId, ContainerId branchReflectorId);
        /// <summary>
        /// The only property on this interface; every other member is a method.
        /// </summary>
        IOsFlowUtils OsFlowUtils { get; }
        /// <summary>
        /// Targets one PvdId.
        /// </summary>
        IShowAlarmWindowPresenter CreateShowAlarmWindowPresenter(IManagementSnapin snapin, string serverIp, IManagementApi api, PvdId pvdId);
    }
}
