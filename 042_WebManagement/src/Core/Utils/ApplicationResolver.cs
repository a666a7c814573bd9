/*
 * Decides which web application a request belongs to and returns that application's names,
 * branding and allowed roles. The choices are the management app, RVM, the self-service portal,
 * Trustpoint and the toolbox. GetPrefix searches the request's Path and then its ApplicationPath
 * for a known name. ResloveApplication then maps that prefix to an ApplicationData factory, and
 * anything it does not recognize gets the management application. Each call builds a new
 * ApplicationData whose properties can be set only inside the class.
 */
using System;
using System.Web;
using Web.Common.L10n;
using Ralsalia.Management.Common;

namespace Web.Management.Core.Utils {
    public class ApplicationResolver {
        /// <summary>
        /// Prefix that GetPrefix returns when neither path matches; it is also the
        /// JsApplicationName of both the management and Trustpoint data.
        /// </summary>
        public const string App = "app";
        public const string Rvm = "Rvm";
        public const string SelfServicePortal = "Ssp";
        public const string Toolbox = "MirageToolbox";
        public const string Trustpoint = "Trustpoint";
        
        public class ApplicationData {
            /// <summary>
            /// Role mask allowed to use the application; HasEnoughPermissions passes it, together
            /// with the caller's role, to BuiltInRoleUtils.IsRoleAllowed.
            /// </summary>
            readonly BuiltInRoles roles;
            public ApplicationData(BuiltInRoles roles) {
                this.roles = roles;
                // Logo and Brand start from the same default string; only the Trustpoint factory
                // overrides Brand, and no factory overrides Logo.
                Logo = "vmware";
                Brand = "vmware";
            }
            public string JsApplicationName { get; private set; }
            public string ApplicationShortName { get; private set; }
            public string ApplicationLongName { get; private set; }
            public string ApplicationFullLongName { get; private set; }

            public string Logo { get; private set; }
            public string Brand { get; private set; }

            public bool HasEnoughPermissions(BuiltInRoles role) {
                return BuiltInRoleUtils.IsRoleAllowed(roles, role);
            }

            public static ApplicationData ManagementApplication() {
                return new ApplicationData(BuiltInRoles.All) {
                    JsApplicationName = App,
                    ApplicationLongName = AppName.App_long,
                    ApplicationShortName = AppName.App_short,
                    ApplicationFullLongName = AppName.App_full,
                };
            }
            
            public static ApplicationData RvmApplication() {
                return new ApplicationData(BuiltInRoles.RestrictedVmAdministrator) {
                    JsApplicationName = Rvm,
                    ApplicationLongName = AppName.Rvm_long,
                    ApplicationShortName = AppName.Rvm_short,
                    ApplicationFullLongName = AppName.Rvm_full,
                };
            }

            public static ApplicationData SspApplication() {
                // The portal accepts either of two roles, combined into one mask with a bitwise
                // OR.
                return new ApplicationData(BuiltInRoles.RestrictedVmAdministrator | BuiltInRoles.RestrictedVmUser) {
                    JsApplicationName = SelfServicePortal,
                    ApplicationLongName = AppName.Ssp_long,
                    ApplicationShortName = AppName.Ssp_short,
                    ApplicationFullLongName = AppName.Ssp_full,
                };
            }
            
            /// <summary>
            /// Built for the MirageToolbox prefix, using the Labs display names.
            /// </summary>
            public static ApplicationData LabsApplication() {
                return new ApplicationData(BuiltInRoles.RestrictedVmAdministrator) {
                    JsApplicationName = Toolbox,
                    ApplicationLongName = AppName.Labs_long,
                    ApplicationShortName = AppName.Labs_short,
                    ApplicationFullLongName = AppName.Labs_full,
                };
            }
            
            /// <summary>
            /// Reuses the app JavaScript name, so this data differs from the management data only
            /// in its names, its roles and its Brand.
            /// </summary>
            public static ApplicationData TrustpointApplication() {
                return new ApplicationData(BuiltInRoles.RestrictedVmAdministrator) {
                    JsApplicationName = App,
                    ApplicationLongName = AppName.Trustpoint_long,
                    ApplicationShortName = AppName.Trustpoint_short,
                    ApplicationFullLongName = AppName.Trustpoint_full,
                    Brand = "trustpoint",
                };
            }
            
        }

        public static ApplicationData ResloveApplication(HttpRequestBase request) {
            return ResloveApplication(GetPrefix(request));
        }

        /// <summary>
        /// Request.Path is tried before ApplicationPath, and the first path containing a known name
        /// wins. For example, a Path of /x/ssp/home with an ApplicationPath of /rvm gives Ssp.
        /// </summary>
        public static string GetPrefix(HttpRequestBase request) {
            foreach (var path in new[] { request.Path, request.ApplicationPath }) {
                if (!String.IsNullOrEmpty(path)) {
                    var prefix = GetPrefixFromPath(path);
                    if (prefix != null) {
                        return prefix;
                    }
                }
            }
            return App;
        }

        public static string GetPrefixFromPath(string path) {
            // Matching is a case-insensitive substring search, so order matters. A path containing
            // both rvm and ssp returns Rvm, and rvm matches even inside a longer word.
            if (path.IndexOf(Rvm, StringComparison.OrdinalIgnoreCase) >= 0) {
                return Rvm;
            }

            if (path.IndexOf(SelfServicePortal, StringComparison.OrdinalIgnoreCase) >= 0) {
                return SelfServicePortal;
            }

            if (path.IndexOf(Trustpoint, StringComparison.OrdinalIgnoreCase) >= 0) {
                return Trustpoint;
            }

            if (path.IndexOf(Toolbox, StringComparison.OrdinalIgnoreCase) >= 0) {
                return Toolbox;
            }
            
            return null;
        }

        /// <summary>
        /// Unlike GetPrefixFromPath, this checks whether each known name contains the prefix, so
        /// partial prefixes match. For example, rv gives the RVM data, while app matches no name
        /// and falls through to the management data.
        /// </summary>
        public static ApplicationData ResloveApplication(string prefix) {
            // This check must run first: IndexOf with an empty string returns 0, so an empty
            // prefix would otherwise match Rvm, and a null prefix would throw.
            if (String.IsNullOrEmpty(prefix)) {
                return ApplicationData.ManagementApplication();
            }

            if (ApplicationResolver.Rvm.IndexOf(prefix, StringComparison.OrdinalIgnoreCase) >= 0) {
                return ApplicationData.RvmApplication();
            }

            if (ApplicationResolver.SelfServicePortal.IndexOf(prefix, StringComparison.OrdinalIgnoreCase) >= 0) {
                return ApplicationData.SspApplication();
            }
            // A Trustpoint prefix gives data whose JsApplicationName is app, not Trustpoint.
            if (ApplicationResolver.Trustpoint.IndexOf(prefix, StringComparison.OrdinalIgnoreCase) >= 0) {
                return ApplicationData.TrustpointApplication();
            }
            if (ApplicationResolver.Toolbox.IndexOf(prefix, StringComparison.OrdinalIgnoreCase) >= 0) {
                return ApplicationData.LabsApplication();
            }
            return ApplicationData.ManagementApplication();
        }
    }
}
