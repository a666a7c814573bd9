/*
 * Holds what every controller needs: a logger named after the concrete controller type, a required
 * web environment, and a proxy created on first use and then reused for the life of the controller
 * instance.
 */
#region Imports

using System;
using System.Web.Mvc;
using Ralsalia.Common.Logger;
using Web.Common;
using Web.Common.WebEnv;

#endregion

namespace Web.Management.Controllers
{
    public class BaseController : Controller
    {
        #region Constants

        protected readonly ILogger logger;
        public readonly IWebEnv webEnvObj;
        IWebProxy webProxyObj;

        #endregion

        #region Constructors

        public BaseController()
            : this(RealWebEnv.Instance)
        {
        }

        public BaseController(IWebEnv webEnv)
        {
            // GetType gives the derived controller type, so log entries name the concrete
            // controller.
            logger = LogFactory.GetLogger(GetType());

            // A null environment is logged as fatal and then thrown, so no controller exists
            // without one.
            if (webEnv == null)
            {
                var myE = new ArgumentNullException("Can't initiate without web environment");
                logger.Fatal("Error creating controller", myE);
                throw myE;
            }

            webEnvObj = webEnv;
        }

        public IWebProxy WebProxy
        {
            // The proxy is created on first access and cached; later reads return the same
            // instance.
            get { return webProxyObj ?? (webProxyObj = webEnvObj.CreateProxy()); }
        }
        #endregion
    }
}
