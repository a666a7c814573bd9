using Web.Common.WebEnv;
using Web.Management.Services.Rvm;

namespace Web.Management.Controllers.Rvm
{
    /// <summary>
    /// Base of the controllers the management pages call for RVM objects (apis/Admin...): the
    /// service of a REST controller, but answered as page requests, so there is no API version
    /// check and errors are not mapped to REST status codes.
    /// </summary>
    public abstract class AdminRestApiController<T> : RestApiController<T> where T : BaseRvmService
    {
        protected AdminRestApiController()
        {
        }

        protected AdminRestApiController(IWebEnv webEnv) : base(webEnv)
        {
        }

        public override bool IsRestApiController()
        {
            return false;
        }
    }
}
