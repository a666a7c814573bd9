namespace Ralsalia.Common.Resources {
    using System.Reflection;

    [System.CodeDom.Compiler.GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCode]
    internal class VssMessages {
        private static System.Resources.ResourceManager resourceMan;
        private static System.Globalization.CultureInfo resourceCulture;

        internal VssMessages() {
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    System.Resources.ResourceManager temp = new System.Resources.ResourceManager("Ralsalia.Common.Resources.VssMessages", typeof(VssMessages).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        internal static string _0x8000ffff {
            get {
                return ResourceManager.GetString("0x8000ffff", resourceCulture);
            }
        }

        internal static string _0x80042301 {
            get {
                return ResourceManager.GetString("0x80042301", resourceCulture);
            }
        }

        internal static string _0x80042304 {
            get {
                return ResourceManager.GetString("0x80042304", resourceCulture);
            }
        }

        internal static string _0x80042306 {
            get {
                return ResourceManager.GetString("0x80042306", resourceCulture);
            }
        }

        internal static string _0x80042308 {
            get {
                return ResourceManager.GetString("0x80042308", resourceCulture);
            }
        }

        internal static string _0x8004230c {
            get {
                return ResourceManager.GetString("0x8004230c", resourceCulture);
            }
        }

        internal static string _0x8004230d {
            get {
                return ResourceManager.GetString("0x8004230d", resourceCulture);
            }
        }

        internal static string _0x8004230e {
            get {
                return ResourceManager.GetString("0x8004230e", resourceCulture);
            }
        }

        internal static string _0x8004230f {
            get {
                return ResourceManager.GetString("0x8004230f", resourceCulture);
            }
        }

        internal static string _0x80042312 {
            get {
                return ResourceManager.GetString("0x80042312", resourceCulture);
            }
        }

        internal static string _0x80042313 {
            get {
                return ResourceManager.GetString("0x80042313", resourceCulture);
            }
        }

        internal static string _0x80042314 {
            get {
                return ResourceManager.GetString("0x80042314", resourceCulture);
            }
        }

        internal static string _0x80042315 {
            get {
                return ResourceManager.GetString("0x80042315", resourceCulture);
            }
        }

        internal static string _0x80042316 {
            get {
                return ResourceManager.GetString("0x80042316", resourceCulture);
            }
        }

        internal static string _0x80042317 {
            get {
                return ResourceManager.GetString("0x80042317", resourceCulture);
            }
        }

        internal static string _0x80042318 {
            get {
                return ResourceManager.GetString("0x80042318", resourceCulture);
            }
        }

        internal static string _0x80042319 {
            get {
                return ResourceManager.GetString("0x80042319", resourceCulture);
            }
        }

        internal static string _0x8004231f {
            get {
                return ResourceManager.GetString("0x8004231f", resourceCulture);
            }
        }

        internal static string _0x80042320 {
            get {
                return ResourceManager.GetString("0x80042320", resourceCulture);
            }
        }

        internal static string _0x80042321 {
            get {
                return ResourceManager.GetString("0x80042321", resourceCulture);
            }
        }

        internal static string _0x80042324 {
            get {
                return ResourceManager.GetString("0x80042324", resourceCulture);
            }
        }

        internal static string _0x80042325 {
            get {
                return ResourceManager.GetString("0x80042325", resourceCulture);
            }
        }

        internal static string _0x80042326 {
            get {
                return ResourceManager.GetString("0x80042326", resourceCulture);
            }
        }

        internal static string _0x8007000e {
            get {
                return ResourceManager.GetString("0x8007000e", resourceCulture);
            }
        }

        internal static string RelaxingVssMessage {
            get {
                return ResourceManager.GetString("RelaxingVssMessage", resourceCulture);
            }
        }
    }
}
