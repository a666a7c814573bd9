namespace Ralsalia.Common.Resources {
    using System.Reflection;

    [System.CodeDom.Compiler.GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCode]
    public class UserMessages {
        private static System.Resources.ResourceManager resourceMan;
        private static System.Globalization.CultureInfo resourceCulture;

        internal UserMessages() {
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        public static System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    System.Resources.ResourceManager temp = new System.Resources.ResourceManager("Ralsalia.Common.Resources.UserMessages", typeof(UserMessages).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        public static System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        public static string DefaulGatewayAuthenticationMessage {
            get {
                return ResourceManager.GetString("DefaulGatewayAuthenticationMessage", resourceCulture);
            }
        }

        public static string DefaultCvdAutoCreationMessage {
            get {
                return ResourceManager.GetString("DefaultCvdAutoCreationMessage", resourceCulture);
            }
        }

        public static string DefaultLoginMessage {
            get {
                return ResourceManager.GetString("DefaultLoginMessage", resourceCulture);
            }
        }

        public static string DefaultWebAccessActivationMessage {
            get {
                return ResourceManager.GetString("DefaultWebAccessActivationMessage", resourceCulture);
            }
        }

        public static string DesktopUpgradeServiceDescription {
            get {
                return ResourceManager.GetString("DesktopUpgradeServiceDescription", resourceCulture);
            }
        }

        public static string FileLevelRestoreClientError {
            get {
                return ResourceManager.GetString("FileLevelRestoreClientError", resourceCulture);
            }
        }

        public static string FileLevelRestoreServerError {
            get {
                return ResourceManager.GetString("FileLevelRestoreServerError", resourceCulture);
            }
        }

        public static string FileLevelRestoreSuccess {
            get {
                return ResourceManager.GetString("FileLevelRestoreSuccess", resourceCulture);
            }
        }

        public static string LegalNoticeCaption {
            get {
                return ResourceManager.GetString("LegalNoticeCaption", resourceCulture);
            }
        }

        public static string LogonWallpaperText {
            get {
                return ResourceManager.GetString("LogonWallpaperText", resourceCulture);
            }
        }

        public static string MigrationWallpaperText {
            get {
                return ResourceManager.GetString("MigrationWallpaperText", resourceCulture);
            }
        }

        public static string RestoreUserDataWallpaperText {
            get {
                return ResourceManager.GetString("RestoreUserDataWallpaperText", resourceCulture);
            }
        }

        public static string TrustPointLegalNoticeCaption {
            get {
                return ResourceManager.GetString("TrustPointLegalNoticeCaption", resourceCulture);
            }
        }
    }
}
