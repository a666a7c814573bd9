/*
 * Declares enums used by the web layer. They cover layer version, filters, service start types,
 * record statuses, USB port and connection policies, USMT import steps, validation codes, volume
 * choosing mode, wizard actions and the base layer capture option. Only UsbPorts and
 * ConnectionType carry DataContract and EnumMember. Of these enums, only those two are set up for
 * WCF data contract serialization.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Common.Web
{
    public enum LayerVersion
    {
        Major,
        Minor
    }

    /// <summary>
    /// The values are implicit by position, from AppLayer = 0 to SystemTemplateReport = 35, so
    /// inserting a member shifts every later number.
    /// </summary>
    public enum FilterType
    {
        AppLayer,
        BaseLayer,
        OemLayer,
        ReferenceCvd,
        NotReferenceCvd,
        ArchivedCvd,
        NotArchivedCvd,
        VolumeUserStateAccepting,
        VolumeStateMounted,
        CvdOsIsXp,
        LayerDeviceOsIsXp,
        LayerDeviceOsIsWin7x32,
        LayerDeviceOsIsWin7x64,
        LayerDeviceOsIsXpEmbedded,
        CvdIntegrityReport,
        DeviceHardwareReport,
        StorageReport,
        CvdOsIsOther,
        CvdOsIsWin7,
        CvdOsIsWin7x64,
        CvdOsIsVIsta,
        CvdOsIsVIstax64,
        CvdOsIsWin8,
        CvdOsIsWin8x64,
        CvdOsIsXpEmbedded,
        CvdOsIsWin8_1,
        CvdOsIsWin8_1x64,
        CvdsForDeviceOsIsOther,
        CvdsForDeviceOsIsWin7,
        CvdsForDeviceOsIsXp,
        CvdsForDeviceOsIsVista,
        CvdsForDeviceOsIsWin8,
        CvdsForDeviceOsIsXpEmbedded,
        CvdsForDeviceOsIsWin8_1,
        NotPendingResrtore,
        SystemTemplateReport,
    }

    /// <summary>
    /// The implicit values are Boot = 0 through Disabled = 4, the same order as the Windows service
    /// start type codes.
    /// </summary>
    public enum StartType
    {
        Boot,
        System,
        Automatic,
        Manual,
        Disabled
    }

    /// <summary>
    /// The values are implicit by position, from ArchivedCvds = 0 to Suspending = 32.
    /// </summary>
    public enum RecordStatus
    {
        ArchivedCvds,
        ArchivedReferenceCvds,
        PendingRestoreCvds,
        AssignedCvds,
        ReferencedCvds,
        BaseLayers,
        Applayers,
        TaskFailed,
        TaskCanceled,
        TasRunning,
        TaskPaused,
        TaskDone,
        BuiltinReports,
        CustomizedReports,
        AssignmentPending,
        AssignmentDownloading,
        AssignmentCommitting,
        AssignmentDone,
        AssignmentBlocked,
        AssignmentThrottled,
        AssignmentRejected,
        AssignmentCancelled,
        AssignmentTotal,
        AssignmentPendingBiCopy,
        EventSeverityCritical,
        EventSeverityWarning,
        EventSeverityInfo,
        EventSeverityDetailed,
        Connected,
        Disconnected,
        Suspend,
        AppLayerAttached,
        Suspending
    }

    /// <summary>
    /// Each member carries EnumMember, so the data contract serializer writes these by member name.
    /// A new member needs its own EnumMember attribute.
    /// </summary>
    [DataContract]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1028:EnumStorageShouldBeInt32", Justification="WCF does not support this")]
    public enum UsbPorts : int
    {
        [EnumMember]
        Block,
        [EnumMember]
        Allowed,
        [EnumMember]
        Custom
    }

    [DataContract]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1028:EnumStorageShouldBeInt32", Justification="WCF does not support this")]
    public enum ConnectionType : int
    {
        [EnumMember]
        Allow,
        [EnumMember]
        Shared,
        [EnumMember]
        Bridged,
        [EnumMember]
        Block
    }

    public enum USMTImportState
    {
        Scan,
        SendData,
        Cancel,
        Done
    }

    public enum ValidationCode
    {
        /// <summary>
        /// None is set to -1, so the real codes start at 0: Blocked = 0, Warn = 1 and Ignored = 2.
        /// </summary>
        None = -1,
        Blocked,
        Warn,
        Ignored
    }

    public enum VolumeChooseMode
    {
        Auto,
        Manual
    }

    /// <summary>
    /// The values are MoveNext = 0, MoveBack = 1, Commit = 2 and Cancel = 3.
    /// </summary>
    public enum WizardNavigationAction { MoveNext, MoveBack, Commit, Cancel }

    #region Creating Base Layer
    public enum CaptureLayerOption
    {
        CreateNew,
        UpdateExisting
    }
    #endregion
}
