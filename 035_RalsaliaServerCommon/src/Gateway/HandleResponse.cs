/*
 * Callback that receives a web request's status, HTTP status code and response text.
 */
using log4net.Core;
using System.Net;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Gateway {
    public delegate void HandleResponse(WebExceptionStatus status, int httpStatus, string response);
}
