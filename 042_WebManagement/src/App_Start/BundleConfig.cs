using System.Web.Optimization;

namespace Web.Management.App_Start
{
    /// <summary>
    /// Bundle configuration class for the web management website
    /// </summary>
    public class BundleConfig
    {
        /// <summary>
        /// Register all relevant bundles for the execution of the web management website
        /// </summary>
        /// <param name="bundles">Bundles to register</param>
        public static void RegisterBundles(BundleCollection bundles)
        {
        }
    }
}
