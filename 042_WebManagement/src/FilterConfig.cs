using System.Web.Mvc;
using Web.Management.Core.Filters;

namespace Web.Management
{
    /// <summary>
    /// Global MVC filter configuration
    /// </summary>
    public class FilterConfig
    {
        /// <summary>
        /// Registers the global filters.
        /// </summary>
        /// <param name="filters">The filters.</param>
        public static void RegisterGlobalFilters(GlobalFilterCollection filters)
        {
            // MVC runs these for page controllers only; Web API controllers get their filters in
            // WebApiConfig.
            filters.Add(new HandleErrorAttribute());
            // Because this filter is global, every MVC action goes through it, including the Error
            // and Login controllers.
            filters.Add(new CustomAuthorizeAttribute());
        }
    }
}
