namespace Ralsalia.Common.Resources
{
    /// <summary>
    /// Strongly typed access to the display names of enum values (ServerEnumStrings.resx).
    /// </summary>
    public class ServerEnumStrings
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal ServerEnumStrings()
        {
        }

        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    resourceMan = new global::System.Resources.ResourceManager("Ralsalia.Common.Resources.ServerEnumStrings", typeof(ServerEnumStrings).Assembly);
                }
                return resourceMan;
            }
        }

        public static global::System.Globalization.CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        public static string UsbPorts_Blocked { get { return ResourceManager.GetString("UsbPorts_Blocked", resourceCulture); } }

        public static string UsbPorts_Allowed { get { return ResourceManager.GetString("UsbPorts_Allowed", resourceCulture); } }

        public static string UsbPorts_Custom { get { return ResourceManager.GetString("UsbPorts_Custom", resourceCulture); } }

        public static string ConnectionType_Allowed { get { return ResourceManager.GetString("ConnectionType_Allowed", resourceCulture); } }

        public static string ConnectionType_Shared { get { return ResourceManager.GetString("ConnectionType_Shared", resourceCulture); } }

        public static string ConnectionType_Bridged { get { return ResourceManager.GetString("ConnectionType_Bridged", resourceCulture); } }

        public static string ConnectionType_Blocked { get { return ResourceManager.GetString("ConnectionType_Blocked", resourceCulture); } }

        public static string OSVersion_Other { get { return ResourceManager.GetString("OSVersion_Other", resourceCulture); } }

        public static string OSVersion_XP { get { return ResourceManager.GetString("OSVersion_XP", resourceCulture); } }

        public static string OSVersion_XpEmbedded { get { return ResourceManager.GetString("OSVersion_XpEmbedded", resourceCulture); } }

        public static string OSVersion_Vista { get { return ResourceManager.GetString("OSVersion_Vista", resourceCulture); } }

        public static string OSVersion_Vistax64 { get { return ResourceManager.GetString("OSVersion_Vistax64", resourceCulture); } }

        public static string OSVersion_Win7 { get { return ResourceManager.GetString("OSVersion_Win7", resourceCulture); } }

        public static string OSVersion_Win7x64 { get { return ResourceManager.GetString("OSVersion_Win7x64", resourceCulture); } }

        public static string OSVersion_Win8_0 { get { return ResourceManager.GetString("OSVersion_Win8_0", resourceCulture); } }

        public static string OSVersion_Win8_0x64 { get { return ResourceManager.GetString("OSVersion_Win8_0x64", resourceCulture); } }

        public static string OSVersion_Win8_1 { get { return ResourceManager.GetString("OSVersion_Win8_1", resourceCulture); } }

        public static string OSVersion_Win8_1x64 { get { return ResourceManager.GetString("OSVersion_Win8_1x64", resourceCulture); } }

        public static string OSVersion_Win7Embedded { get { return ResourceManager.GetString("OSVersion_Win7Embedded", resourceCulture); } }

        public static string OSVersion_Win7EmbeddedX64 { get { return ResourceManager.GetString("OSVersion_Win7EmbeddedX64", resourceCulture); } }

        public static string OSVersion_WinPe5 { get { return ResourceManager.GetString("OSVersion_WinPe5", resourceCulture); } }

        public static string OSVersion_Win10 { get { return ResourceManager.GetString("OSVersion_Win10", resourceCulture); } }

        public static string OSVersion_Win10x64 { get { return ResourceManager.GetString("OSVersion_Win10x64", resourceCulture); } }

        public static string OSVersion_Win2012R2 { get { return ResourceManager.GetString("OSVersion_Win2012R2", resourceCulture); } }

        public static string PartitionStyle_MBR { get { return ResourceManager.GetString("PartitionStyle_MBR", resourceCulture); } }

        public static string PartitionStyle_GPT { get { return ResourceManager.GetString("PartitionStyle_GPT", resourceCulture); } }

        public static string PartitionStyle_Raw { get { return ResourceManager.GetString("PartitionStyle_Raw", resourceCulture); } }

        public static string PartitionStyle_Unknown { get { return ResourceManager.GetString("PartitionStyle_Unknown", resourceCulture); } }

        public static string RvmInstanceState_InvalidData { get { return ResourceManager.GetString("RvmInstanceState_InvalidData", resourceCulture); } }

        public static string RvmInstanceState_Active { get { return ResourceManager.GetString("RvmInstanceState_Active", resourceCulture); } }

        public static string RvmInstanceState_Revoked { get { return ResourceManager.GetString("RvmInstanceState_Revoked", resourceCulture); } }

        public static string RvmInstanceState_Expired { get { return ResourceManager.GetString("RvmInstanceState_Expired", resourceCulture); } }

        public static string RvmInstanceState_CacheAboutToExpire { get { return ResourceManager.GetString("RvmInstanceState_CacheAboutToExpire", resourceCulture); } }

        public static string RvmInstanceState_Downloading { get { return ResourceManager.GetString("RvmInstanceState_Downloading", resourceCulture); } }

        public static string RvmInstanceState_DownloadingPaused { get { return ResourceManager.GetString("RvmInstanceState_DownloadingPaused", resourceCulture); } }

        public static string RvmInstanceState_DownloadingFailed { get { return ResourceManager.GetString("RvmInstanceState_DownloadingFailed", resourceCulture); } }

        public static string RvmInstanceState_DownloadingCancelled { get { return ResourceManager.GetString("RvmInstanceState_DownloadingCancelled", resourceCulture); } }

        public static string RvmInstanceState_DownloadingCompleted { get { return ResourceManager.GetString("RvmInstanceState_DownloadingCompleted", resourceCulture); } }

        public static string RvmInstanceState_Preparing { get { return ResourceManager.GetString("RvmInstanceState_Preparing", resourceCulture); } }

        public static string RvmInstanceState_PendingSync { get { return ResourceManager.GetString("RvmInstanceState_PendingSync", resourceCulture); } }

        public static string RvmInstanceState_PendingLockout { get { return ResourceManager.GetString("RvmInstanceState_PendingLockout", resourceCulture); } }

        public static string RvmInstanceState_PendingReactivate { get { return ResourceManager.GetString("RvmInstanceState_PendingReactivate", resourceCulture); } }

        public static string RvmInstanceState_PendingExpired { get { return ResourceManager.GetString("RvmInstanceState_PendingExpired", resourceCulture); } }

        public static string RvmInstanceState_Obsolete { get { return ResourceManager.GetString("RvmInstanceState_Obsolete", resourceCulture); } }

        public static string RvmInstanceState_NeedsDownload { get { return ResourceManager.GetString("RvmInstanceState_NeedsDownload", resourceCulture); } }

        public static string RvmInstanceState_Blocked { get { return ResourceManager.GetString("RvmInstanceState_Blocked", resourceCulture); } }

        public static string RvmInstanceState_DjoinFailed { get { return ResourceManager.GetString("RvmInstanceState_DjoinFailed", resourceCulture); } }

        public static string RvmInstanceState_PendingWipe { get { return ResourceManager.GetString("RvmInstanceState_PendingWipe", resourceCulture); } }

        public static string RvmInstanceState_Wiped { get { return ResourceManager.GetString("RvmInstanceState_Wiped", resourceCulture); } }

        public static string RvmInstanceState_Deleted { get { return ResourceManager.GetString("RvmInstanceState_Deleted", resourceCulture); } }

        public static string RvmInstanceState_InvalidSourceVm { get { return ResourceManager.GetString("RvmInstanceState_InvalidSourceVm", resourceCulture); } }

        public static string RvmInstanceState_UploadSucceed { get { return ResourceManager.GetString("RvmInstanceState_UploadSucceed", resourceCulture); } }

        public static string RvmInstanceState_RetireCancelling { get { return ResourceManager.GetString("RvmInstanceState_RetireCancelling", resourceCulture); } }

        public static string RvmInstanceState_Retired { get { return ResourceManager.GetString("RvmInstanceState_Retired", resourceCulture); } }

        public static string RvmInstanceState_NeedsAttention { get { return ResourceManager.GetString("RvmInstanceState_NeedsAttention", resourceCulture); } }
    }
}
