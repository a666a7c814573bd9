using DocAttributes;


namespace Web.Management.MirageApi.Types
{
    /// <summary>
    /// A collection of constant values for the background task name defined
    /// by SyncLogic server to handle operation.
    /// </summary>
    [EnumToString]
    [Since("5.5.0")]
    // WARNING!
    // This class MUST contain the constant values that are in
    // the enum documented.api.enums.com.evteto.mirage.types.TaskName
    public class TaskName
    {
        /// AssignBaseImage - assigning base image task.
        [StringMember]
        public const string AssignBaseImage = "AssignBaseImage";

        /// Migration - migration task.
        [StringMember]
        public const string Migration = "Migration";

        /// DeviceProvisioning - device provisioning task.
        [StringMember]
        public const string DeviceProvisioning = "DeviceProvisioning";

        /// DeviceProvisioningDownloadOnly - device provisioning downloadonly task.
        [StringMember]
        public const string DeviceProvisioningDownloadOnly = "DeviceProvisioningDownloadOnly";

        /// AssignAppLayer - assigning app layer task.
        [StringMember]
        public const string AssignAppLayer = "AssignAppLayer";

        /// Enforce - collection enforcement task.
        [StringMember]
        public const string Enforce = "Enforce";

        /// RemoveApp - collection remove task.
        [StringMember]
        public const string RemoveApp = "RemoveApp";

        /// MigrateDownloadOnly - downloadonly migration task.
        [StringMember]
        public const string MigrateDownloadOnly = "MigrateDownloadOnly";

        /// ProvisionDownloadOnly - downloadonly provision task.
        [StringMember]
        public const string ProvisionDownloadOnly = "ProvisionDownloadOnly";

        /// BaseImageDownloadOnly - downloadonly assign base image task.
        [StringMember]
        public const string BaseImageDownloadOnly = "BaseImageDownloadOnly";

        /// AppLayerDownloadOnly - downloadonly assign app layer task.
        [StringMember]
        public const string AppLayerDownloadOnly = "AppLayerDownloadOnly";

        /// ApplyLayers - apply layers task.
        [StringMember]
        public const string ApplyLayers = "ApplyLayers";

        /// None of above type
        public const string Others = "Others";
    }
}
