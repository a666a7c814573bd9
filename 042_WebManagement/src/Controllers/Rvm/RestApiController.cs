/*
 * Serves as the base for REST API controllers that each pair with one service type. The service is
 * built through reflection from its constructor taking an IWebEnv, and there is a helper for
 * wrapping sequences of objects in wrapper types.
 */
#region Imports

using System.Collections.Generic;
using System.Reflection;
using Web.Common.WebEnv;
using Web.Management.Models.Rvm;
using Web.Management.Services.Rvm;

#endregion

namespace Web.Management.Controllers.Rvm
{
    public abstract class RestApiController<T> : BaseApiController where T : BaseRvmService
    {
        #region Constants

        protected readonly T service;

        #endregion

        #region Constructors

        protected RestApiController()
        {
            // The base constructor has already run, so webEnvObj holds the default environment
            // that is passed on to the service.
            service = CreateService(webEnvObj);
        }

        protected RestApiController(IWebEnv webEnv)
        {
            service = CreateService(webEnv);
        }

        #endregion

        #region Wrappers

        protected IEnumerable<TY> Wrap<TY, TYr>(IEnumerable<TYr> source)
            where TY : BaseRvmWrapper<TYr>
            where TYr : Ralsalia.Management.Common.RvmObject
        {
            return new EnumeratorWrapper<TY, TYr>(source);
        }
        #endregion

        #region Private methods

        private T CreateService(IWebEnv webEnv)
        {
            var type = typeof(T);
            var ctor = type.GetConstructor(new[] {typeof(IWebEnv)});

            // If T has no public constructor taking an IWebEnv, service stays null and the first
            // use of it in an action fails.
            return ctor != null ? ctor.Invoke(new IWebEnv[] {webEnv}) as T : null;
        }

        #endregion

        #region Overrides of BaseController

        public override bool IsRestApiController()
        {
            return true;
        }

        #endregion
    }
}
