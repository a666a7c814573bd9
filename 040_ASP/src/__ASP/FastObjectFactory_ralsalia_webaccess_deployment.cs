/*
 * Holds static factory methods, each of which returns a new instance of one page, master page or
 * application class, typed as object. The private constructor stops the class from being
 * instantiated, so it is used only through these statics.
 */
namespace __ASP {
    internal class FastObjectFactory_ralsalia_webaccess_deployment {
        private FastObjectFactory_ralsalia_webaccess_deployment() {
        }
        /// <summary>
        /// The only public factory here; it creates the standalone error page.
        /// </summary>
        public static object Create_ASP_views_shared_error_aspx() {
            object m = new ASP.views_shared_error_aspx();
            return m;
        }
        /// <summary>
        /// This method and those after it are private, so they can be called only from inside this
        /// class or through reflection.
        /// </summary>
        private static object Create_ASP_views_shared_webapperror_aspx() {
            return new ASP.views_shared_webapperror_aspx();
        }
        private static object Create_ASP_views_shared_faultexception_aspx() {
            return new ASP.views_shared_faultexception_aspx();
        }
        private static object Create_ASP_views_navigation_list_aspx() {
            return new ASP.views_navigation_list_aspx();
        }
        private static object Create_ASP_views_navigation_cvdarchivelist_aspx() {
            return new ASP.views_navigation_cvdarchivelist_aspx();
        }
        private static object Create_ASP_views_navigation_cvdlist_aspx() {
            return new ASP.views_navigation_cvdlist_aspx();
        }
        private static object Create_ASP_views_login_login_aspx() {
            return new ASP.views_login_login_aspx();
        }
        private static object Create_ASP_global_asax() {
            return new ASP.global_asax();
        }
        private static object Create_ASP_views_shared_master_site_master() {
            return new ASP.views_shared_master_site_master();
        }
    }
}
