using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Management.ClientCommon
{
    /// <summary>
    /// Raised by a paging model when its current page changes; T is restricted to reference types
    /// to match IPageChange&lt;T&gt;.
    /// </summary>
    public delegate void PagingModelEventHandler<T>(Ralsalia.Management.ClientLogic.Presentation.IPagingModel<T> source, IPageChange<T> change)
        where T : class;

    /// <summary>
    /// The IManagementConsole interface defines the interactive functionality of the UI. Essentially,
    /// this is where message-boxes and dialogs are being displayed from.
    /// </summary>
    public interface IManagementConsole
    {
        void ShowErrorDialog(string message, string caption);

        void ShowInfoDialog(string message, string caption);

        bool ShowConfirmActionMessage(string message, string caption);

        /// <summary>
        /// Returns true for confirm, false for decline and null when the user cancels, so callers
        /// must treat null separately from false.
        /// </summary>
        bool? ShowConfirmOrCancelActionMessage(string msg, string caption);

        /// <summary>
        /// Nullable result follows the dialog convention: null when the window closed without an
        /// explicit accept or reject.
        /// </summary>
        bool? ShowDialog(Windows.IManagementWindow window);

        /// <summary>
        /// Runs the delegate on the UI thread with the given arguments; args must match the
        /// delegate's parameter list in count and type.
        /// </summary>
        void DoInvoke(Delegate action, object[] args);

        void DoInvoke(Delegate action);

        /// <summary>
        /// Queues the delegate on the UI thread without waiting for it to run, so the caller
        /// continues before it completes.
        /// </summary>
        void DoAsynchronousInvoke(Delegate action);

        void HandleLicenseFailure(object context);
    }

    /// <summary>
    /// The IManagementSnapin interface represents the snapin API (platform specific) to the presentation
    /// layer. It manages all the management servers and their respective ui-loaders. 
    /// </summary>
    public interface IManagementSnapin : IManagementConsole
    {
        /// <summary>
        /// Every server is keyed by its IP string; the same string must be used here, in InitServer
        /// and in the connection status calls.
        /// </summary>
        IManagementApi ManagementApi(string serverIp);

        /// <summary>
        /// Must run for a server before its API or view request arguments are requested.
        /// </summary>
        void InitServer(string serverIp);

        void SetServerConnectionStatus(string serverIp, Views.ServerStatus status);

        IViewRequest GetViewRequestArgs(string serverIp);

        IManagementUiLoader Loader { get; }

        Views.IManagementTreeNode MirageRootNode { get; }

        void ConfigurationChanged();
    }

    /// <summary>
    /// The IManagementUiLoader interface represents the API to the base presentation layer from the site logic. It owns
    /// and controls the presentation classes (Presenter, ItemPresenter, ChildrenPresenter) in the site. The UILoader interface
    /// ensures dispatching of UI calls, allowing separation between calling thread and the main message loop.
    /// 
    /// UILoader implementers are responsible for tracking and controlling the operations of the presentation layer classes they
    /// create. All call to/from the presenters is to be dispatched through the UILoader.
    /// </summary>
    public interface IManagementUiLoader
    {
        /// <summary>
        /// Runs backgroundMethod off the UI thread, then passes its result to foregroundMethod;
        /// handleError receives any exception and finallyAction runs in either case.
        /// </summary>
        void ASyncInvoke<T>(string serverIp, Func<T> backgroundMethod, Action<T> foregroundMethod, Action<Exception> handleError, Action finallyAction);

        /// <summary>
        /// Non-generic form: action runs in the background and method runs afterwards, with the
        /// same error and finally handling.
        /// </summary>
        void ASyncInvoke(string serverIp, Action action, Action method, Action<Exception> exception, Action finallyAction);

        /// <summary>
        /// Raised once a server has finished loading, with the snapin and that server's IP.
        /// </summary>
        event Action<IManagementSnapin, string> AfterLoad;

        Views.IManagementTreePresenter TreePresenter { get; }

        /// <summary>
        /// Keyed by server IP, the same key that GetViewRequestArgs takes.
        /// </summary>
        IDictionary<string, IViewRequest> ViewRequest { get; }

        /// <summary>
        /// Settings are scoped by server, view type and node item id, so the same view shown under
        /// two nodes keeps separate column, sort and filter settings.
        /// </summary>
        Views.ListUserSettings CreateViewSettings(string serverIp, Type viewType, int nodeItemId,
            IList<ColumnInfo> columnInfos,
            ElementProperties sortBy, ElementsOrder order, FilterExpression applicationFilter);

        Views.ListUserSettings UserSettings(string serverIp, Type viewType, int nodeItemId);

        void InitRoot();

        /// <summary>
        /// Number of elements requested per page by paged views.
        /// </summary>
        int PageSize { get; }

        void InitServer(string serverIp);

        /// <summary>
        /// The byte array returned here is what OnLoadCustomData receives on the next load, so the
        /// two must stay format-compatible.
        /// </summary>
        byte[] OnSaveCustomData();

        void OnLoadCustomData(byte[] data);

        void OnShutdown();

        IManagementApi GetDeviceDomain(string serverIp);

        void HandleLicenseFailure(object context);
    }

    /// <summary>
    /// One page update: the full page after the change together with only the elements that
    /// changed, plus the paging totals.
    /// </summary>
    public interface IPageChange<T> where T : class
    {
        IList<T> PageElementsAfterChange { get; }

        IList<T> PageChangedElements { get; }

        int PageCount { get; }

        int PageIndex { get; }

        int TotalElements { get; }

        bool NextPageAvailable { get; }
    }

    /// <summary>
    /// Mutable bag of the current selection shared between views on one server; any property may be
    /// unset.
    /// </summary>
    public interface IViewRequest
    {
        ContainerInfo ContainerInfo { get; set; }

        ManagementCvdInfo CvdInfo { get; set; }

        BaseImageInfo BaseImageInfo { get; set; }

        PvdId TransactionPvdId { get; set; }

        EventRequest EventRequest { get; set; }

        ElementProperties CvdOrderBy { get; set; }

        Ralsalia.Common.SerializedObjects.TaskInfo TaskInfo { get; set; }

        string SysReportLocation { get; set; }

        object[] Devices { get; set; }
    }

    /// <summary>
    /// Values start at 0 and follow declaration order; adding an entry anywhere except the end
    /// shifts every later value.
    /// </summary>
    public enum ToolbarIcon
    {
        Add = 0,
        Save,
        Edit,
        Refresh,
        Delete,
        AssignPolicy,
        AssignBI,
        Sync,
        Props,
        Reject,
        Restore,
        Show,
        Wizard,
        DeleteAll,
        DeleteAck,
        Reinstate,
        Ack,
        Capture,
        UpgradeBI,
        UpgradePolicy,
        Configure,
        StartAppCapture,
        FinishAppCapture,
        UpdateAppLayers
    }

    public interface ITimeZoneManager
    {
        DateTime ConvertLocalTimeToUTC(DateTime localTime);
    }

    /// <summary>
    /// Declaration order fixes the underlying values, so new actions go at the end to keep stored
    /// or compared values stable.
    /// </summary>
    public enum UserActions
    {
        ViewDashboard,
        ViewTasks,
        ViewCvds,
        ViewPolicies,
        ViewDevices,
        ViewBaseImages,
        ViewDriverStore,
        ViewEvents,
        ViewSecurityRoles,
        ViewTransactions,

        EditBaseImage,
        RemoveBaseImage,
        UpgradeBaseImage,

        AckEvents,
        ReinstateEvents,
        DeleteEvents,

        ManageGroups,

        EditPolicy,
        DeletePolicy,
        AddPolicy,

        AssignDevice,
        RejectDevice,
        RestoreDevice,
        ForceUploadDevice,
        RemoveDevice,
        SuspendDevice,
        SysReport,
        ResumeDevice,
        WakeupDevice,
        RestartDevice,
        AssignDeviceToReference,
        ProxyDevice,

        DeleteTasks,
        CancelTasks,
        PauseTasks,

        AssignBaseImage,

        AssignPolicy,

        DeleteCvd,
        MoveCvd,
        ArchiveCvd,
        AddToCollection,
        RemoveFromCollection,
        ChangeCollections,
        CaptureLayer,
        ManageCollections,
        AssignBaseImageToCollection,
        EnforceBaseImageToCollection,
        AssignPolicyToCollection,

        ViewReferenceCvds,
        AssignBaseImageToReference,
        AssignPolicyToReference,
        DeleteReferenceCvd,
        ArchiveReferenceCvd,

        ViewBiRules,
        SetDefualtBiRules,
        AddBiRules,
        RemoveBiRules,

        ViewConfiguration,
        ManageConfiguration,

        ViewReports,
        GenerateReports,
        DeleteReports,

        EditCvdComment,
        ImportDriver,
        ManageFolders,
        DeleteDriver,

        AddProfile,
        RemoveProfile,
        EditProfile,

        SetDriverLibrary,
        SetDriverLibraryToReference,
        SetDriverLibraryToCollection,
        BlockWebAccess,

        RunCvdIntegrity,
    }
}
