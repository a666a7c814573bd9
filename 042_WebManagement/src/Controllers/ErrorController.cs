/*
 * Turns request failures into error responses: Index and NotFound set status 500 or 404 and render
 * the matching error view, while UploadTooBig logs the rejected request's content length and
 * answers with a JSON failure object. All three actions allow anonymous access, so they can run
 * for unauthenticated users.
 */
using System;
using System.Collections.Generic;
using System.Web.Mvc;
using System.Web;
using System.Web.Http.ExceptionHandling;
using Newtonsoft.Json;
using Ralsalia.Common;
using Ralsalia.Server.Common;
using Web.Common;
using Web.Management.Models;

namespace Web.Management.Controllers
{
    public class ErrorController : BaseController
    {
        [AllowAnonymous]
        public ViewResult Index()
        {
            Response.StatusCode = 500;
            return View("Error");
        }
        [AllowAnonymous]
        public ViewResult NotFound()
        {
            Response.StatusCode = 404;
            return View("Error404");
        }
        [AllowAnonymous]
        public JsonResult UploadTooBig()
        {
            Response.StatusCode = 500;
            var request = System.Web.HttpContext.Current.Request;
            logger.DebugFormat("Upload of {0} bytes blocked by MVC. exceeds the limits in web.config", request.ContentLength);

            // The client can read the "success" flag as false and show Title and Message. Under
            // MVC's default JSON request behavior, a GET to this action throws instead of
            // returning the JSON.
            return new JsonResult
            {
                Data = new Dictionary<string, object>
                {
                      { "Title", "Failed to upload file." }
                    , { "Message", string.Format("Content length of {0} is exceeds the accepted limit.", ByteUtil.GetDisplayBytesString(request.ContentLength)) }
                    , { "success", false }
                }
            };
        }
    }
}
