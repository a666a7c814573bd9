/*
 * Declares the contracts that tie the management console's presenters, views, windows and tree
 * nodes together, spread over the Presenters, Views and Windows namespaces. Views and windows
 * raise events (sorting, paging, commit, closing) that a presenter subscribes to, and expose
 * methods and mostly write-only properties through which the presenter pushes state back.
 * Tree-based screens get a factory of node, view and container types plus an environment object
 * that lets a view add actions to its node. Dialog-style presenters and wizards expose Show or
 * ShowDialog and report results through read-only properties or events.
 */
using System;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Management.ClientCommon.Windows;
using Ralsalia.Common.Resources;
using Ralsalia.Management.Common;
using Ralsalia.Management.ClientLogic.Presentation;

namespace Management.ClientCommon.Presenters
{
    /// <summary>
    /// Generic single-item picker driven through a plain bool ShowDialog, unlike
    /// IManagementWindow.ShowDialog, which returns bool?. The choice comes back only through the
    /// read-only SelectedObject; ISimpleMultiListSelectionWindowPresenter&lt;T&gt; extends this
    /// contract with a list of selections.
    /// </summary>
    public interface ISimpleListSelectionWindowPresenter<T>
    {
        bool ShowDialog();
        T SelectedObject { get; }

        void Close();
        void SetDescription(string description);
    }
}
namespace Management.ClientCommon.Views
{
    /// <summary>
    /// Paged, sortable and filterable list of domain objects of type T that also carries the
    /// IManagementView lifecycle. The comparer and copier are write-only, so the view cannot hand
    /// them back; whoever drives the view must set them. Item methods take a T (RefreshItem,
    /// RemoveItem, SelectDomainObject), while OverWriteItem also takes a position.
    /// </summary>
    public interface IListView<T> : IManagementView
    {
        IIdentityComparer<T> DomainObjectComparer { set; }
        IObjectCopier<T> DomainObjectCopier { set; }
        System.Collections.Generic.IList<T> DomainObjects { get; }
        System.Collections.Generic.IList<T> GetSelectedDomainObjects();
        void RefreshItem(T domainObject);
        void OverWriteItem(T domainObject, int location);
        void RemoveItem(T domainObject);
        void Append(T domainObject);
        /// <summary>
        /// Takes any sequence but returns an IList, so the caller gets a result it can count and
        /// index.
        /// </summary>
        System.Collections.Generic.IList<T> DetermenItemsToRemove(System.Collections.Generic.IEnumerable<T> domainObjects);
        void RefreshMenu();
        void Clear();

        /// <summary>
        /// Carries both the field and the direction of a requested sort; DefaultSortBy and
        /// DefaultOrder below give the pair to start from.
        /// </summary>
        event Action<Ralsalia.Common.ElementProperties, Ralsalia.Common.ElementsOrder> Sort;
        event Action<string> QuickSearchTextChanged;
        /// <summary>
        /// Only page navigation by number carries a value; next, previous, first and last are
        /// parameterless. UpdatePagingDisplayAndSortAdorner and SetTotalElements are the calls that
        /// feed paging state back to the view.
        /// </summary>
        event Action<int> GoToPageAction;
        event Action NextPageAction;
        event Action PrevPageAction;
        event Action FirstPageAction;
        event Action LastPageAction;
        void AfterRebuildView();
        void UpdatePagingDisplayAndSortAdorner(int index, int count);
        event Action ClearFiltersAction;
        System.Collections.Generic.IList<ColumnInfo> Columns { get; }

        /// <summary>
        /// ListViewEventHandler&lt;T&gt; passes the raising view as its argument, so one handler
        /// attached to several views can tell which one changed.
        /// </summary>
        event ListViewEventHandler<T> SelectionChanged;
        bool LoadingVisible { set; }
        void InitFilterControl(FiltersControlRows expression);
        /// <summary>
        /// Each Enable method takes a bool, so the same call both turns a paging action on and off.
        /// DisablePagingAndFilterActions and EnableFilterActions cover several actions at once.
        /// </summary>
        void EnableTreeViewNextPageAction(bool value);
        void EnableTreeViewPrevPageAction(bool value);
        void EnableTreeViewFirstPageAction(bool value);
        void EnableTreeViewLastPageAction(bool value);
        void EnablePageNumberChangeability(bool value);
        void DisablePagingAndFilterActions();
        void SetTotalElements(int totalElements);
        ListUserSettings ListUserSettings { get; }

        void RebuildFilters();
        Ralsalia.Common.ElementProperties DefaultSortBy { get; }
        Ralsalia.Common.ElementsOrder DefaultOrder { get; }
        event Action<IManagementView> FilterAction;
        void CopyItemsToClipBoard(System.Collections.Generic.IList<T> items);
        void ApplicationClearQuickSearch();
        void EnableFilterActions();
        /// <summary>
        /// The event's three arguments (field, filter description, data object) have the same types
        /// as the first three parameters of SetFilterControlData, which adds a sender.
        /// </summary>
        event Action<Ralsalia.Common.ElementProperties, Ralsalia.Common.Filter.FilterDescription, object> RefreshFilterControlDataAction;
        void SetFilterControlData(Ralsalia.Common.ElementProperties field, Ralsalia.Common.Filter.FilterDescription fd, object data, object sender);
        void GoToView(Ralsalia.Management.Common.NodeType nodeType);
        /// <summary>
        /// Both message methods return a bool, so the caller can branch on the user's answer before
        /// acting.
        /// </summary>
        bool ShowCreateTaskMessage(string action);
        bool ShowConfirmActionMessage();
        void SelectDomainObject(T domainObject);
        void UnSelectDomainObject(T domainObject);
    }

    /// <summary>
    /// Values are explicit, and Up is 0, so default(ServerStatus), an unset field for example,
    /// reads as Up.
    /// </summary>
    public enum ServerStatus
    {
        Up = 0,
        Down = 1,
        AuthorizationError = 2,
        CommunicationError = 3,
        InitializingCommunication = 4,
        NoMatchingVersion = 5
    }

    /// <summary>
    /// Every member of IManagementTreePresenter, including this handler behind its Remove event, is
    /// keyed by a server IP string, so one tree holds a separate branch per server.
    /// </summary>
    public delegate void TreeViewEventHandler(string serverIp);
    public interface IManagementTreePresenter
    {
        void SetPendingDevicesCount(string serverIp, int count);
        void SetServerConnectionStatus(string serverIp, ServerStatus status);
        /// <summary>
        /// Returns a System.Windows.Forms.Timer, whose Tick is raised on the UI thread, one per
        /// server IP.
        /// </summary>
        System.Windows.Forms.Timer GetTreeUpdateTimer(string serverIp);
        void AddServerNode(string serverIp);
        void CreateServerSubTree(string serverIp);
        void RemoveServerNode(string serverIp);
        event TreeViewEventHandler Remove;
        IManagementTreeNode GetNode(Ralsalia.Management.Common.NodeType type, string ip);
        /// <summary>
        /// Each Rebuild method takes a full list from the server for one IP. RebuildRolesTree is
        /// the only one that also takes the parent node to rebuild under.
        /// </summary>
        void RebuildCollectionTree(System.Collections.Generic.IList<Ralsalia.Management.Common.CollectionInfo> collections, string serverIp);
        void RebuildFolderTree(System.Collections.Generic.IList<Ralsalia.Management.Common.FolderInfo> folderListFromServer, string serverIp);
        void RebuildRolesTree(System.Collections.Generic.IList<Ralsalia.Management.Common.RoleInfo> roles, IManagementTreeNode node, string serverIp);
    }

    /// <summary>
    /// Generic over T, so list views of different domain types get separately typed handlers.
    /// </summary>
    public delegate void ListViewEventHandler<T>(IListView<T> source);

    /// <summary>
    /// Declares a ViewEnvironment of the narrower ITreeNodeViewEnvironment type with the same name
    /// as IManagementView.ViewEnvironment. A class implementing both must supply two properties, at
    /// least one of them explicitly.
    /// </summary>
    public interface ITreeNodeView : IManagementView
    {
        ITreeNodeViewEnvironment ViewEnvironment { get; set; }
    }

    /// <summary>
    /// Hands out System.Type values rather than instances, so a caller decides when to create the
    /// view or container. IManagementTreeNode.Add takes a view type and a control type in the same
    /// form.
    /// </summary>
    public interface ITreeNodeFactory
    {  
        System.Type VolumeListNodeType {get;}
        System.Type ServerListNodeType {get;}
        System.Type GatewayServerListNodeType {get;}
        System.Type CollectionCvdListViewNodeType {get;}
        System.Type DynamicCollectionCvdListViewNodeType {get;}

        System.Type RoleGroupsListViewNodeType { get; }

        System.Type CommonTasksViewNodeType { get; }
        System.Type TasksListViewNodeType { get; }

        System.Type CvdListViewNodeType {get;}
        System.Type ArchiveCvdListViewNodeType { get; }
        System.Type CollectionListViewNodeType {get;}
        System.Type ProblematicCvdListViewNodeType {get;}
        System.Type BaseLayerListViewNodeType {get;}
        System.Type AppLayerListViewNodeType {get;}
        System.Type LayerAssignmentViewNodeType { get; }
        System.Type ProfileListViewNodeType { get; }
        System.Type AllDriversListViewNodeType { get; }
        System.Type DriversListViewNodeType { get; }
        System.Type RoleListViewNodeType { get; }
        System.Type AssignedListViewNodeType { get; }
        System.Type ProxyListViewNodeType { get; }
        System.Type PendingListViewNodeType { get; }
        System.Type RejectedListViewNodeType { get; }
        System.Type TransactionListViewNodeType {get;}
        System.Type SystemEventListViewNodeType { get; }
        System.Type AuditEventListViewNodeType { get; }
        System.Type PolicyListViewNodeType { get; }
        System.Type ServerStorageReportsListViewNodeType { get;}
        System.Type BIUpdateDryRunProgramLevelReportsListViewNodeType { get; }
        System.Type BIUpdateDryRunModuleLevelReportsListViewNodeType { get; }
        System.Type DeviceHardwareReportsListViewNodeType { get; }
        System.Type CvdIntegrityReportsListViewNodeType { get; }
        System.Type LayerIntegrityReportsListViewNodeType { get;}
        System.Type ReferenceCvdListViewNodeType { get; }

        System.Type BiRulesListViewNodeType { get; }
        
        System.Type CommonTasksContainerType { get; }
        System.Type DashboardFormViewType { get;}
        System.Type DashboardControlContainerType { get; }
        System.Type ListContainerType { get; }
        System.Type RolesViewContainerType {get;}
        System.Type GettingStartedViewType { get; }
        System.Type GettingStartedContainerType { get; }
        System.Type LayerAssignmentControlContainerType { get; }
        
        /// <summary>
        /// The long overload sets name, icons, node type and server IP. The short one takes only
        /// the snapin, the expand-button flag and the server IP.
        /// </summary>
        IManagementTreeNode CreateManagementTreeNode(IManagementSnapin snapin, bool hideExpandButton, string name, string iconName, string selectedIconName, Ralsalia.Management.Common.NodeType nodeType, string serverIp);
        IManagementTreeNode CreateManagementTreeNode(IManagementSnapin snapin, bool hideExpandButton, string serverIp);
        /// <summary>
        /// Both methods return int image indexes, the same kind of value as
        /// IManagementTreeNode.ImageIndex and SelectedImageIndex; one maps a ServerStatus, the
        /// other a node name.
        /// </summary>
        int GetIconIndexForServerState(ServerStatus status);
        int GetNodeIconIndex(string nodeName);
    }
    /// <summary>
    /// Exposes a non-generic GetEnumerator, which is enough for foreach by pattern. Items come back
    /// as object, so a typed foreach variable casts each one.
    /// </summary>
    public interface ITreeNodeCollection
    {
        System.Collections.IEnumerator GetEnumerator();
        void Add(IManagementTreeNode dashboard);
        void Insert(int i, IManagementTreeNode node);
        void Remove(IManagementTreeNode node);
    }
    /// <summary>
    /// Tag is an untyped object slot, and Type is read-only, so a node's NodeType is fixed once the
    /// node exists.
    /// </summary>
    public interface IManagementTreeNode
    {
        object Tag { get; set; }
        ITreeNodeCollection ChildNodes { get; }
        string DisplayName { get; set; }
        IManagementSnapin Snapin { get; }

        Ralsalia.Management.Common.NodeType Type { get; }
        int SelectedImageIndex { get; set; }
        int ImageIndex { get; set; }


        /// <summary>
        /// Adds a child from a display name and a view and control type pair. AddMessageNode adds a
        /// child that carries only a title and body text.
        /// </summary>
        void Add (string displayName, System.Type viewType, System.Type controlType);
        void AddMessageNode (string title, string bodyText);
        /// <summary>
        /// Places the action at the given index and runs the delegate when the action is chosen.
        /// </summary>
        void AddAction (string description, int index, Action action);
        void AddRefreshAction();
        /// <summary>
        /// Paired with AddRefreshAction: adding the action and handling RefreshNode are separate
        /// steps.
        /// </summary>
        event Action RefreshNode;
    }

    /// <summary>
    /// this interface defines a view that is dedicated to a single tree view node
    /// A good example of such a view is the DashboardForm.
    /// The view is usually instantiated by the containing IManagementSnapin, which provides the IManagementViewEnvironment on construction
    /// </summary>
    public interface IManagementView
    {
        /// <summary>
        /// Returns the presenter bound to this view. OnInitializeControl is a separate
        /// parameterless step.
        /// </summary>
        Presenters.IPresenter OnInitialize ();
        void OnInitializeControl ();
        void Close ();
        /// <summary>
        /// OnShow, OnHide, OnRefresh and OnShutdown are calls into the view. Show, Hide,
        /// RefreshAction and the other events below run in the other direction, toward subscribers.
        /// </summary>
        void OnShow ();
        void OnHide ();
        void OnRefresh();
        void OnShutdown();
        void OnSyncAction(Action action);
        IManagementViewEnvironment ViewEnvironment { get; set; }
        event System.Action Load;
        event System.Action Show;
        event System.Action Hide;
        event System.Action Closing;
        event System.Action RefreshAction;
        event System.Action CopyAction;
    }

    /// <summary>
    /// Merges the list view and tree node view contracts and adds a way for the list to drop its
    /// own node from the tree.
    /// </summary>
    public interface ITreeNodeListView<T> : IListView<T>,ITreeNodeView
    {
        void RemoveNodeFromTree();
    }
    /// <summary>
    /// this interface is given to a view as an environment in which it resides on construction
    /// Through this environment the view has access to the ContainerControl in which it should plug its UI
    /// as well as to the snapin that owns this view
    /// </summary>
    public interface IManagementViewEnvironment
    {
        string ServerIP { get; }
        IContainerControl ContainerControl { get; }
        IManagementSnapin Snapin {get;}

    }

    /// <summary>
    /// this interface is given to a view as an environment in which it resides on construction
    /// Through this environment the view has access to the ContainerControl in which it should plug its UI
    /// as well as to the snapin that owns this view
    /// </summary>
    public interface ITreeNodeViewEnvironment : IManagementViewEnvironment
    {
        /// <summary>
        /// Three overloads add a node action: at the default place, inside a group, or at an index.
        /// Each returns the IClientAction created.
        /// </summary>
        IClientAction AddTreeViewNodeAction (string name, string description, System.Action raiser);
        IClientAction AddTreeViewNodeAction (IClientActionGroup group, string name, string description, System.Action raiser);
        IClientAction AddTreeViewNodeAction (int index, string name, string description, System.Action raiser);
        /// <summary>
        /// The returned group is what the group overload of AddTreeViewNodeAction takes.
        /// </summary>
        IClientActionGroup AddTreeViewNodeActionGroup (string name, string description);
        void GoToNode(Ralsalia.Management.Common.NodeType nodeType);
        string NodeDisplayName { get; set; }
        void RemoveView();
        void ShowRefreshActionInTreeViewNode();
        void ShowPasteActionInTreeViewNode();
        /// <summary>
        /// Reads one property of the node's tag either as an int or as a string, chosen by a
        /// NodeTagProperties value.
        /// </summary>
        int GetNodeTag(NodeTagProperties property);
        string GetNodeTagAsString(NodeTagProperties property);
        IManagementTreeNode GetNode();
        /// <summary>
        /// Mirrors the action overloads: one adds a separator at the default place, the other at an
        /// index.
        /// </summary>
        void AddSeparator();
        void AddSeparator(int index);
    }
}

namespace Management.ClientCommon.Presenters
{
    /// <summary>
    /// Show here returns nothing, so this window reports no result to the caller.
    /// </summary>
    public interface IShowAlarmWindowPresenter
    {
        void Show();
    }

    /// <summary>
    /// Like the other wizard presenters below, it inherits the AfterWizard and GoToView events from
    /// IWizardPresenter and adds its own Show.
    /// </summary>
    public interface IRestoreWizardPresenter : IWizardPresenter
    {
        bool Show();
    }

    /// <summary>
    /// Add, edit and properties are separate entry points on one presenter. Closing passes the
    /// presenter itself, so one handler can serve several instances.
    /// </summary>
    public interface IProfileWindowPresenter
    {
        void AddProfile();
        void EditProfile(Ralsalia.Management.Common.ProfileInfo profileInfo);
        void ShowProperties(Ralsalia.Management.Common.ProfileInfo profileInfo);

        event System.Action<IProfileWindowPresenter> Closing;
    }

    /// <summary>
    /// Show and Hide can toggle the window repeatedly, and Title is write-only.
    /// </summary>
    public interface IInProgressPresenter
    {
        void Show();
        void Hide();
        string Title { set; }
    }

    public interface IReportWindowPresenter
    {
        bool Show();
    }

    public interface IPotentialBrsPresenter
    {
        /// <summary>
        /// Returns an untyped object array, so callers must cast each element.
        /// </summary>
        object[] Show();
    }

    public interface ICvdHistoryWindowPresenter
    {
        /// <summary>
        /// Takes the close callback as a parameter rather than returning a result.
        /// </summary>
        void Show(System.Action onClose);
    }

    public interface ISimpleMultiListSelectionWindowPresenter<T> : ISimpleListSelectionWindowPresenter<T>
    {
        System.Collections.Generic.IList<T> SelectedObjects { get; }
    }

    /// <summary>
    /// Commit passes both the presenter and a PolicyInfo. Error is write-only, so the presenter can
    /// push a message back to the window without the window reading it back. Name, description,
    /// content and the UpdateContent flag are read-only results.
    /// </summary>
    public interface IPolicyWindowPresenter
    {       
        event System.Action<IPolicyWindowPresenter, PolicyInfo> Commit;
        event System.Action Closing;
        bool Show();
        void Close();
        string Error { set; }
        string PolicyName { get; }
        string PolicyDescription { get; }
        Ralsalia.Common.SerializedObjects.DesktopPolicy PolicyUserContent { get; }
        bool UpdateContent { get; }
        Ralsalia.Common.SerializedObjects.PolicyIdentifier GetNewPolicyIdentifier(); 
    }

    public interface IMirageLicenseStandlonePresenter
    {
        IMirageLicensePresenter LicensePresenter { get; }
        void Show();
    }

    /// <summary>
    /// Exposes the license both as a key string and as raw bytes, together with the UseLicenseKey
    /// and LicenseUpdated flags. OnValuesChanged passes an untyped object.
    /// </summary>
    public interface IMirageLicensePresenter
    {
        event System.Action<object> OnValuesChanged;
        bool LicenseUpdated { get; }
        bool UseLicenseKey { get; }
        string LicenseKey { get; }
        byte[] LicenseData { get; }
        void SetLicenseInfo(LicenseInfo licenseInfo);
        void Close();       
    }

    public interface IFolderPresenter : IPresenter
    {
        void RebuildTree();
    }

    /// <summary>
    /// Loading, Commiting and Closing each pass the presenter. Title, description and error text
    /// are write-only inputs, and SelectedFolderIds is the read-only result.
    /// </summary>
    public interface IFolderSelectionWindowPresenter
    {
        void Show();

        event System.Action<IFolderSelectionWindowPresenter> Closing;
        event System.Action<IFolderSelectionWindowPresenter> Commiting;
        event System.Action<IFolderSelectionWindowPresenter> Loading;
        string WindowTitle { set; }
        string WindowDescription { set; }
        System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.FolderId> SelectedFolderIds { get; }
        string ErrorMessage { set; }
        void Close();
    }

    public interface IEnforceTypeWindowPresenter
    {
        string EnforceTypeMessage { set; }
        bool Show();
        bool MCleanup { get;}
    }

    /// <summary>
    /// Base contract for presenters tied to a view. Transitioning carries a bool flag.
    /// </summary>
    public interface IPresenter
    {
        void Close();
        void RebuildView();
        event System.Action<bool> Transitioning;
    }

    /// <summary>
    /// Adds single selection to IPresenter. IsValidState lets a caller check the selection before
    /// reading SelectedObject, and ListView exposes the underlying IListView&lt;T&gt;.
    /// </summary>
    public interface IListSelectionPresenter<T> : IPresenter
    {
        event System.Action SelectionChanged;
        T SelectedObject { get; }
        bool IsValidState { get; }
        IListView<T> ListView { get; }
    }

    public interface IDevicePropertiesPresenter
    {
        void Show();
    }
    /// <summary>
    /// Containers is write-only input set before Show. Show returns a bool result.
    /// </summary>
    public interface IDeviceProvisioningWizardPresenter : IWizardPresenter
    {
          System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.ContainerInfo> Containers { set; }
          bool Show();
    }

    public interface IDeviceWakeupAndWaitPresenter
    {
        void Show (IManagementWindow owner);
        void SetContainerId (Ralsalia.Common.SerializedObjects.ContainerId containerId);
    }

    /// <summary>
    /// SetMode takes two independent flags, read-only and with-save-button-and-title, so four
    /// combinations are possible. KeysValidation reports a bool outcome.
    /// </summary>
    public interface ILicenseKeyPresenter
    {
        void SetMode(bool isReadOnly, bool isWithSaveButtonAndTitle);
        void SetLicenseKeys(System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.LicenseKey> licenseKeys);
        void InitPresenter();
        event System.Action<bool> KeysValidation;
    }

    public interface ILayerUpgradePresenter : IWizardPresenter
    {
        /// <summary>
        /// The layer and the includeReference flag are passed separately from Show.
        /// </summary>
        void SetLayer(BaseImageInfo baseImage, bool includeReference);
        bool Show ();        
    }

    /// <summary>
    /// Base for all wizard presenters here. GoToView carries a NodeType, the same type
    /// IListView&lt;T&gt;.GoToView and ITreeNodeViewEnvironment.GoToNode take.
    /// </summary>
    public interface IWizardPresenter
    {
        event System.Action AfterWizard;
        event Action<Ralsalia.Management.Common.NodeType> GoToView;
    }

    public interface IValidateAndExecuteWizardPresenter
    {
        /// <summary>
        /// Takes the CVD ids, the collection ids and the owning window all in one call.
        /// </summary>
        void Show(System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.PvdId> pvdIds, System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.CollectionId> collectionsIds, IManagementWindow parent);
    }

    public interface IValidationPagePresenter
    {
        /// <summary>
        /// AddValidations takes an element count along with the results. FinishValidating and
        /// ClearValidations end or reset the page's list.
        /// </summary>
        void AddValidations(int elementCount, System.Collections.Generic.IList<AssignmentCompatibilityValidationResult> validationResults);
        void FinishValidating();
        void ClearValidations();
    }
    public interface IValidationPageSupport
    {
        event System.Action AfterValidation;
        event System.Action NewValidationResult;
        /// <summary>
        /// The Validate overloads differ in their last parameter, a validation-method value naming
        /// the kind of check. The first takes IList and IEnumerable; the others require concrete
        /// List instances.
        /// </summary>
        void Validate(System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.PvdId> selectedPvdIds, System.Collections.Generic.IEnumerable<Ralsalia.Common.SerializedObjects.CollectionId> collectionIds, GeneralValidationMethod validationMethod);
        void Validate(System.Collections.Generic.List<Ralsalia.Common.SerializedObjects.PvdId> selectedPvdIds, Ralsalia.Common.SerializedObjects.ImageIdentifier biIdentifier, Ralsalia.Common.SerializedObjects.ImageIdentifier layerIdentifier, CvdBaseAndAppLayerValidationMethod validationMethod);
        void Validate(System.Collections.Generic.List<Ralsalia.Common.SerializedObjects.ContainerId> selectedContainerIds, Ralsalia.Common.SerializedObjects.ImageIdentifier biIdentifier, Ralsalia.Common.SerializedObjects.DomainInfo domainInfo, DeviceBaseLayerValidationMethod validationMethod);
        void Validate(System.Collections.Generic.List<Ralsalia.Common.SerializedObjects.ContainerId> selectedContainerIds, Ralsalia.Common.SerializedObjects.ImageIdentifier biIdentifier, System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.ImageIdentifier> appLayers, Ralsalia.Common.SerializedObjects.DomainInfo domainInfo, DeviceBaseAndAppLayersValidationMethod validationMethod);
        /// <summary>
        /// Takes no CVD or device ids, only the image, the includeReference flag and the method.
        /// </summary>
        void ValidateBaseImageUpgrade(Ralsalia.Common.SerializedObjects.ImageIdentifier biIdentifier, bool includeReference, CvdLayersValidationMethod validationMethod);

        System.Collections.Generic.IList<AssignmentCompatibilityValidationResult> ValidationResult { get; }
        System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.PvdId> AllPvdIds { get; }
        System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.ContainerId> AllDeviceIds { get; }
        void Clear();

        /// <summary>
        /// Splits results into two out lists, ok and blocked. Being out parameters, both are
        /// assigned on return.
        /// </summary>
        void GetAssignmentCvdLists(out System.Collections.Generic.List<Ralsalia.Common.SerializedObjects.PvdId> okList,
                                    out System.Collections.Generic.List<Ralsalia.Common.SerializedObjects.PvdId> blocked);
        void GetAssignmentReferenceCvdListsForUpgrade(out System.Collections.Generic.List<Ralsalia.Common.SerializedObjects.PvdId> okList,
                                    out System.Collections.Generic.List<Ralsalia.Common.SerializedObjects.PvdId> blocked);
    }

    public interface ICentralizaEndpointWizardPresenter : IWizardPresenter
    {
          bool Show ();
    }

    public interface IClusterConfigurationPresenter : IPresenter
    {
          void Show ();
    }

    public interface ICreateReferenceCvdFromBIWizardPresenter : IWizardPresenter
    {
          void RunWizard (BaseImageInfo baseImageInfo);
    }

    public interface IRunCvdIntegrityWizardPresenter : IWizardPresenter
    {
        bool Show ();
        void SetCvds (System.Collections.Generic.IList<ManagementCvdInfo> cvds);
        System.Collections.Generic.IList<ManagementCvdInfo> SelectedCvds { get; }
    }

    public interface IForceUploadWizardPresenter : IWizardPresenter
    {
          Ralsalia.Common.SerializedObjects.ContainerInfo DeviceToForceUpload { set; }
          bool Show ();
    }

    public interface IMachineNamePresenter : IPresenter
    {
        void SetControl(IMachineNameControl nameControl);
        void InitNamesForRevert(Ralsalia.Management.Common.ManagementCvdInfo cvdInfo, Ralsalia.Common.SerializedObjects.ExtendedArchiveInfo selectedSnapshot);
        void InitNamesForMultiCvd(System.Collections.Generic.IEnumerable<ManagementCvdInfo> pvdIds);
        void InitNames(Ralsalia.Management.Common.ManagementCvdInfo cvdInfo, string newName, RebaseWizardMode mode, RestoreOption restoreOption);
        void InitNamesForProvisioning (System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.ContainerInfo> deviceInfos);
        event System.Action<bool> ValidateMachineNamePage;
        Ralsalia.Common.SerializedObjects.DomainInfo GetDomainInfo();
        string GetDomainInfoSummary();
    }

    /// <summary>
    /// Values are implicit, ReplaceDisk 0 and ReplaceDiskOrMachine 1; the trailing comma is allowed
    /// in C#.
    /// </summary>
    public enum RestoreWizardMode
    {
        /// <summary>
        /// while restoring onto a new or existing machine (added to Mirage by IT) - replace the entire disk
        /// </summary>
        ReplaceDisk,
        /// <summary>
        /// while restoring onto a new machine (replacing the machine and the disk)
        /// </summary>
        ReplaceDiskOrMachine,
    }
    public interface IRevertWizardPresenter : IWizardPresenter
    {
        bool Show ();
    }

    /// <summary>
    /// Implicit values: HW is 0 and DR is 1, so an unset RebaseWizardMode reads as HW.
    /// </summary>
    public enum RebaseWizardMode
    {
        HW, DR
    }

    public interface IRebaseWizardPresenter : IWizardPresenter
    {
        bool Show ();
        void SetCaption(string caption);

    }

    public interface IRefCvdCaptureWizardPresenter : IWizardPresenter
    {
          bool Show ();
    }

    public interface IUpdateLayersWizardPresenter : IWizardPresenter {
        bool Show();
        void SetCvds (System.Collections.Generic.IList<ManagementCvdInfo> cvds);
        void SetCollections (System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.CollectionId> collectionIds);
    }

    /// <summary>
    /// Holds a CVD list and a collection list. Empty is read-only, Add appends a batch, and Clear
    /// resets. ValuesChanged and ExportProgramFilesDiff are the outgoing events, and the button for
    /// the latter is toggled with ShowProgramFilesDiffButton.
    /// </summary>
    public interface ICvdsSelectionPresenter : IPresenter
    {
        event System.Action ExportProgramFilesDiff;
        event System.Action ValuesChanged;

        bool Empty { get;}
        System.Collections.Generic.IList<ManagementCvdInfo> Cvds { get; }
        System.Collections.Generic.IList<Ralsalia.Management.Common.CollectionInfo> Collections { get; }
        void Add(System.Collections.Generic.IList<ManagementCvdInfo> cvdInfos);
        void Clear ();
        void ShowProgramFilesDiffButton (bool show);
        void HideCvdCollections (bool hide);
        void InitCvdListFilters(Ralsalia.Management.Common.FiltersControlRows filterControlRows);
    }

    public interface ICvdUserBindingControlPresenter
    {
        void SetCvdUsersBinding (System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.CvdUserBinding> data);
    }
}

namespace Management.ClientCommon.Windows
{
    /// <summary>
    /// Explicit values 0 to 2 used as the location argument of
    /// IBIDeploymentControl.AddCounterFilter.
    /// </summary>
    public enum BIAssignmentWindowCounterLocations
    {
        Total = 0,
        InProgress = 1,
        Completed = 2
    }

    /// <summary>
    /// Explicit values; Add is 0, so default(BiRulesWindowMode) is Add.
    /// </summary>
    public enum BiRulesWindowMode
    {
        Add = 0,
        Edit = 1,
        Show = 2
    }

    /// <summary>
    /// Base for the windows below. ShowDialog returns bool?, the shape of a WPF window's
    /// ShowDialog. Closing uses CancelEventHandler, so a handler can set Cancel on its
    /// CancelEventArgs to keep the window open.
    /// </summary>
    public interface IManagementWindow
    {
        bool? ShowDialog();
        void Close();
        event System.ComponentModel.CancelEventHandler Closing;
    }

    /// <summary>
    /// OnCommit passes the window itself, so the handler reads name, description, DynamicCollection
    /// and CollectionId from it. ErrorMessage is write-only, for pushing a failure back into the
    /// open window.
    /// </summary>
    public interface IAddCollectionWindow : IManagementWindow
    {
        string CollectionName { get; set; }
        string CollectionDescription { get; set; }
        string ErrorMessage { set; }
        event System.Action<IAddCollectionWindow> OnCommit;
        IDataListContainerControl CVDListControl { get; }
        bool DynamicCollection { get; }
        Ralsalia.Common.SerializedObjects.CollectionId CollectionId { get; }
    }

    public interface IAddGroupWindow : IManagementWindow
    {
        string GroupName { get; set; }
        string ErrorMessage { set; }
        /// <summary>
        /// Here and in several windows below OnCommit passes a plain object, unlike the typed
        /// window argument of IAddCollectionWindow.
        /// </summary>
        event System.Action<object> OnCommit;
        string Message { get; set; }
    }

    public interface IAddRoleWindow : IManagementWindow
    {
        string RoleName { get; set; }
        string RoleDescription { get; set; }
        string ErrorMessage { set; }
        event System.Action<object> OnCommit;
    }

    /// <summary>
    /// Also IDisposable, so whoever creates this control owns disposing it. Counter filters are
    /// added one by one with a location and a highlight flag and removed all at once with
    /// ClearCounterFilters.
    /// </summary>
    public interface IBIDeploymentControl : IContainerControl, IDisposable
    {
        event System.Action<bool> ShowHistoryClick;
        event System.Action<Ralsalia.Common.SerializedObjects.AssignmentStatus> OnCounterFilterClick;
        bool ShowingHistory { get; set; }
        IDataListContainerControl BIListContainerControl { get; }
        void AddCounterFilter(int code, string caption, string linkText, BIAssignmentWindowCounterLocations location, bool highlight);
        void ClearCounterFilters();
    }

    public interface IBIPropsWindow : IManagementWindow
    {
        IBIPropertiesControl BIPropertiesControl { get; }
    }

    public interface IBiRulesWindow : IManagementWindow
    {
        /// <summary>
        /// The window raises export with the rules content, and name, description, id and content
        /// are read-only results. UpdateContent and InfoContent are separate flags.
        /// </summary>
        event System.Action<Ralsalia.Common.SerializedObjects.BiRules> OnExportBiRules;
        string BiRulesName { get; }
        string BiRulesDescription { get; }
        Ralsalia.Common.SerializedObjects.BiRules BiRulesUserContent { get; }
        Ralsalia.Common.SerializedObjects.BIRulesId BiRulesId { get; }
        bool UpdateContent { get; }
        bool InfoContent { get; }
        event System.Action<object> OnCommit;
        string ErrorMessage { set; }
    }

    public interface IBrConfigWindow : IManagementWindow
    {
        event System.Action<object> OnCommit;
        /// <summary>
        /// A Func-returning event: if several handlers subscribe, invoking it returns only the last
        /// handler's bool.
        /// </summary>
        event System.Func<object, bool> OnValidate;
        /// <summary>
        /// Settings here are strings, while IConfigureServerWindow keeps Connections and Port as
        /// int.
        /// </summary>
        string MaxConnections { get; set; }
        string CacheSize { get; set; }
        string CacheDrive { get; set; }
        string[] AdditionalNetworks { get; set; }
        string ErrorMessage { set; }
        Ralsalia.Common.SerializedObjects.ContainerId ContainerId { get; }
    }

    /// <summary>
    /// Save and cancel come back as events. ValidateButtons takes one enabled flag, and Disable
    /// takes no arguments.
    /// </summary>
    public interface ICVDCommentControl
    {
        event System.Action OnCancel;
        event System.Action OnSave;
        event Action TextChanged;
        string Comment { get; set; }
        void SetUpdateBy(Ralsalia.Management.Common.ManagementCvdInfo cvdInfo);
        void ValidateButtons(bool enabled);
        void Close ();
        void Disable ();
    }

    public interface ICollectionWindow : IManagementWindow
    {
        ICollectionControl CollectionControl { get; }
    }

    public interface IConfigureGatewayServerWindow : IManagementWindow
    {
        event System.Action<object> OnCommit;
        int GatewayServerId { get; }
        string ErrorMessage { set; }
        Ralsalia.Common.SerializedObjects.GatewayServerNode OriginalGatewayServerNode { get; set; }
        /// <summary>
        /// Takes the original node and returns a GatewayServerNode; OriginalGatewayServerNode is
        /// also settable.
        /// </summary>
        Ralsalia.Common.SerializedObjects.GatewayServerNode UpdateNode(Ralsalia.Common.SerializedObjects.GatewayServerNode original);
        void RenableOKBtn();
    }

    public interface IConfigureServerWindow : IManagementWindow
    {
        event System.Action<object> OnCommit;
        int Connections { get; set; }
        int ServerId { get; }
        string ErrorMessage { set; }
        int Port { get; set; }
        string CertificateIssuer { get; set; }
        string CertificateSubject { get; set; }
        bool UseSsl { get; set; }
        Ralsalia.Common.SerializedObjects.ServerNode OriginalServerNode { get; }
    }

    public interface ICvdHistoryWindow : IManagementWindow
    {
        /// <summary>
        /// Items are pushed in as a list, and SelectedItems reads the current selection back.
        /// IncludeExtraData carries two bools.
        /// </summary>
        void SetItemsSource(System.Collections.Generic.IList<Ralsalia.Management.Common.CvdHistoryEventInfo> cvdHistoryEventInfoList);
        string WindowTitle { get; set; }
        System.Collections.Generic.IList<Ralsalia.Management.Common.CvdHistoryEventInfo> SelectedItems { get; }
        ICVDCommentControl CvdCommentControl { get; }
        event System.Action<bool, bool> IncludeExtraData;
        event System.Action OnRefresh;
        event System.Action OnCopy;
        event System.Action<Ralsalia.Management.Common.CvdHistoryEventInfo> OnSelectionChanged;
        /// <summary>
        /// Loading state is set and cleared by two separate calls, so each SetLoadingState needs a
        /// matching ClearLoadingState.
        /// </summary>
        void ClearLoadingState();
        void SetLoadingState();
        /// <summary>
        /// Each detail setter fills the panel for one kind of history entry, and ClearItemDetails
        /// empties it.
        /// </summary>
        void SetTransactionDetails(Ralsalia.Management.Common.TransactionInfo transaction, System.Collections.Generic.IList<Ralsalia.Management.Common.SubTransactionInfo> infos);
        void SetEventDetails(Ralsalia.Management.Common.EventInfo eventInfo, string eventException);
        void ClearItemDetails();
        void SetAuditEventDetails(Ralsalia.Management.Common.AuditEventInfo info);
        void SetAlarmDetails(Ralsalia.Management.Common.AlarmInfo alarmInfo);
    }

    public interface ICvdPropertiesWindow : IManagementWindow
    {
        ICVDCommentControl CvdCommentControl { get; }
        ICvdUserBindingControl CvdUserBindingControl { get; }
        bool SetDriversEnabled { set; }
        event System.Action SetDriversClicked;
        /// <summary>
        /// All data is passed in one Init call. Refresh takes no arguments.
        /// </summary>
        void Init(Ralsalia.Management.Common.ManagementCvdInfo cvd, Ralsalia.Common.SerializedObjects.MachineInventory inventory, bool showAll, System.Collections.Generic.IList<Ralsalia.Common.SerializedObjects.AdGroupInfo> groups, Ralsalia.Common.SerializedObjects.ContainerDriverInfo info, System.Collections.Generic.IList<Ralsalia.Management.Common.BaseImageInfo> appLayers, bool layersPermissions);
        void Refresh();
    }

    public interface IDeviceHardwareReportWindow : IManagementWindow
    {
        string ErrorMessage { set; }
        event System.Action OnCommit;
        event System.Action ReportNameChanged;
        string ReportName { get; }
        bool EnableOkButton { set; }
        /// <summary>
        /// EnableOkButton is write-only and ReportNameChanged is an event, so whoever listens to
        /// the event decides when OK is allowed.
        /// </summary>
        ICvdsSelectionControl GetCvdsSelectionControl { get; }
    }

    public interface IDisasterRecoveryFlowSelectionWindow : IManagementWindow
    {
        /// <summary>
        /// Read-only choice the caller checks after the dialog. DisableRestore removes one option.
        /// </summary>
        bool IsReplaceHardDiskSelected { get; }
        void Show();
        event System.Action<object> OnCommit;
        void DisableRestore();
    }

    public interface IEditBiWindow : IManagementWindow
    {
        string BiName { get; }
        string BiDescription { get; }
        Ralsalia.Common.SerializedObjects.ImageIdentifier BiIdentifier { get; }
        string ErrorMessage { set; }
        event System.Action<IEditBiWindow> OnCommit;
    }

    public interface IEditRoleWindow : IAddRoleWindow
    {
        Ralsalia.Common.SerializedObjects.RoleId RoleId { get; }
    }

    public interface IExtendedSimpleListSelectionWindow : ISimpleListSelectionWindow
    {
        void HideButtons();
    }

    public interface IFolderSelectionWindow : IManagementWindow
    {
        /// <summary>
        /// The tree is read and replaced as a whole list of ICheckBoxTreeViewItem. OkEnabled is
        /// write-only.
        /// </summary>
        System.Collections.Generic.IList<ICheckBoxTreeViewItem> FoldersTree { get; set; }
        event System.Action OnCommit;
        event System.Action OnLoad;
        event System.Action SelectionChanged;
        string ErrorMessage { set; }
        string WindowTitle { set; }
        string WindowDescription { set; }
        bool OkEnabled { set; }
    }

    public interface IGatewayWindow : IManagementWindow
    {
        /// <summary>
        /// The password is exposed as a plain string property with get and set.
        /// </summary>
        event System.Action<IGatewayWindow> OnCommit;
        string GatewayAddress { get; set; }
        string ConfigPort { get; set; }
        string Password { get; set; }
        string ErrorMessage { set; }
    }

    public interface IInProgressWindow : IManagementWindow
    {
        string Title { get; set; }
    }

    public interface IInitializationWindow : IManagementWindow
    {
        string ServerIP { get; }
    }

    public interface IMirageLicenseStandaloneWindow : IManagementWindow
    {
        event System.Action<object> OnHyperlinkClick;
        event System.Action<object> OnCommit;
        IMirageLicenseControl LicenseControl { get; }
        string HyperlinkUrl { get; }
        string ErrorMessage { set; }
    }

    public interface IOpenFileDialog
    {
        /// <summary>
        /// Returns a Stream, which is IDisposable, so the caller owns closing it. ShowDialog uses
        /// the Windows Forms DialogResult.
        /// </summary>
        System.IO.Stream OpenFile();
        System.Windows.Forms.DialogResult ShowDialog();
    }

    public interface IPolicyWindow : IManagementWindow
    {
        /// <summary>
        /// Export passes the policy content and a string. OnCommit passes a PolicyInfo rather than
        /// the window, and name, description, content, version and id are read-only results.
        /// </summary>
        event System.Action<Ralsalia.Common.SerializedObjects.DesktopPolicy, string> OnExportPolicy;
        string PolicyName { get; }
        string PolicyDescription { get; }
        Ralsalia.Common.SerializedObjects.DesktopPolicy PolicyUserContent { get; }
        Ralsalia.Common.SerializedObjects.ImageVersion PolicyVersion { get; }
        int PolicyId { get; }
        bool UpdateContent { get; }
        event System.Action<PolicyInfo> OnCommit;
        string ErrorMessage { set; }
    }
}
