namespace Ralsalia.Common.Resources
{
    /// <summary>
    /// Strongly typed access to the display names of server error codes (ServerErrors.resx).
    /// </summary>
    public class ServerErrors
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal ServerErrors()
        {
        }

        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    resourceMan = new global::System.Resources.ResourceManager("Ralsalia.Common.Resources.ServerErrors", typeof(ServerErrors).Assembly);
                }
                return resourceMan;
            }
        }

        public static global::System.Globalization.CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        public static string Success { get { return ResourceManager.GetString("Success", resourceCulture); } }

        public static string FileNotFound { get { return ResourceManager.GetString("FileNotFound", resourceCulture); } }

        public static string DiskWriteFailed { get { return ResourceManager.GetString("DiskWriteFailed", resourceCulture); } }

        public static string DiskReadFailed { get { return ResourceManager.GetString("DiskReadFailed", resourceCulture); } }

        public static string IncorrectManifestData { get { return ResourceManager.GetString("IncorrectManifestData", resourceCulture); } }

        public static string InvalidParameter { get { return ResourceManager.GetString("InvalidParameter", resourceCulture); } }

        public static string Timeout { get { return ResourceManager.GetString("Timeout", resourceCulture); } }

        public static string BadImageVersion { get { return ResourceManager.GetString("BadImageVersion", resourceCulture); } }

        public static string NetworkError { get { return ResourceManager.GetString("NetworkError", resourceCulture); } }

        public static string InternalError { get { return ResourceManager.GetString("InternalError", resourceCulture); } }

        public static string InProgress { get { return ResourceManager.GetString("InProgress", resourceCulture); } }

        public static string ServerInternalError { get { return ResourceManager.GetString("ServerInternalError", resourceCulture); } }

        public static string SignatureMismatchError { get { return ResourceManager.GetString("SignatureMismatchError", resourceCulture); } }

        public static string UploadPartiallySucceededError { get { return ResourceManager.GetString("UploadPartiallySucceededError", resourceCulture); } }

        public static string NotEnoughDiskSpace { get { return ResourceManager.GetString("NotEnoughDiskSpace", resourceCulture); } }

        public static string CanceledByUser { get { return ResourceManager.GetString("CanceledByUser", resourceCulture); } }

        public static string ThresholdExceeded { get { return ResourceManager.GetString("ThresholdExceeded", resourceCulture); } }

        public static string BaseImageNoLongerExists { get { return ResourceManager.GetString("BaseImageNoLongerExists", resourceCulture); } }

        public static string ServerNotEnoughDiskSpace { get { return ResourceManager.GetString("ServerNotEnoughDiskSpace", resourceCulture); } }

        public static string InconsistentReflectorState { get { return ResourceManager.GetString("InconsistentReflectorState", resourceCulture); } }

        public static string ConnectFailure { get { return ResourceManager.GetString("ConnectFailure", resourceCulture); } }

        public static string SoftwareVersionNeedUpgrade { get { return ResourceManager.GetString("SoftwareVersionNeedUpgrade", resourceCulture); } }

        public static string SoftwareVersionRejected { get { return ResourceManager.GetString("SoftwareVersionRejected", resourceCulture); } }

        public static string RemoteStorageNotAvailable { get { return ResourceManager.GetString("RemoteStorageNotAvailable", resourceCulture); } }

        public static string CannotAccessEncryptedFile { get { return ResourceManager.GetString("CannotAccessEncryptedFile", resourceCulture); } }

        public static string CannotEncryptFile { get { return ResourceManager.GetString("CannotEncryptFile", resourceCulture); } }

        public static string PartialDiffOutOfSync { get { return ResourceManager.GetString("PartialDiffOutOfSync", resourceCulture); } }

        public static string VssFailure { get { return ResourceManager.GetString("VssFailure", resourceCulture); } }

        public static string PvdNotAssigned { get { return ResourceManager.GetString("PvdNotAssigned", resourceCulture); } }

        public static string Suspended { get { return ResourceManager.GetString("Suspended", resourceCulture); } }

        public static string ArchiveNoLongerAvailable { get { return ResourceManager.GetString("ArchiveNoLongerAvailable", resourceCulture); } }

        public static string PvdPending { get { return ResourceManager.GetString("PvdPending", resourceCulture); } }

        public static string InvalidAgentState { get { return ResourceManager.GetString("InvalidAgentState", resourceCulture); } }

        public static string StorageCorrupted { get { return ResourceManager.GetString("StorageCorrupted", resourceCulture); } }

        public static string Deferred { get { return ResourceManager.GetString("Deferred", resourceCulture); } }

        public static string AccinstMobileIdAlreadyInUse { get { return ResourceManager.GetString("AccinstMobileIdAlreadyInUse", resourceCulture); } }

        public static string AccinstUserCannotCreateMobileIdForUser { get { return ResourceManager.GetString("AccinstUserCannotCreateMobileIdForUser", resourceCulture); } }
    }
}
