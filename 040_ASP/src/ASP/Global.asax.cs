/*
 * The application class for the site, which takes all of its behaviour from MvcApplication and
 * adds only a Profile accessor and a static flag.
 */
namespace ASP {
    
    
    [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Naming", "CA1707:IdentifiersShouldNotContainUnderscores", Justification="For ASP.NET compilation.")]
    [global::System.Runtime.CompilerServices.CompilerGlobalScopeAttribute()]
    public class global_asax : Ralsalia.Web.CvdExplorer.MvcApplication {
        
        #region Any framework code of the current file

        private static bool __initialized;

        [global::System.Diagnostics.DebuggerNonUserCode()]
        public global_asax() {
            if ((global::ASP.global_asax.__initialized == false)) {
                global::ASP.global_asax.__initialized = true;
            }
        }

        /// <summary>
        /// Casts Context.Profile to DefaultProfile, and the cast throws if the profile is of
        /// another type.
        /// </summary>
        protected global::System.Web.Profile.DefaultProfile Profile {
            get {
                return ((global::System.Web.Profile.DefaultProfile)(this.Context.Profile));
            }
        }

        #endregion
    }
}
