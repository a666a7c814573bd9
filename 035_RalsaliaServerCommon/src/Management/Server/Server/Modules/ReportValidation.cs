using System;
using System.Collections.Generic;
using System.Net;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    /// <summary>
    /// A reporting server is given by the absolute http(s) URL of its web service folder; it must
    /// answer there with its catalog service's description. Problems block setting it.
    /// </summary>
    public class ReportValidation : IReportValidation
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ReportValidation));

        public IList<ValidationProblem> ValidateReportServer(ReportServerInfo serverInfo)
        {
            var problems = new List<ValidationProblem>();
            Uri url;
            if (serverInfo == null || !Uri.TryCreate(serverInfo.ServerUrl, UriKind.Absolute, out url) || (url.Scheme != Uri.UriSchemeHttp && url.Scheme != Uri.UriSchemeHttps))
            {
                problems.Add(new ValidationProblem { Code = ValidationProblemCode.ReportServerInvalidUrl, Blocking = true, Title = "Invalid report server URL" });
                return problems;
            }
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(new ReportServerClient(serverInfo.ServerUrl).ServiceUrl + "?wsdl");
                request.UseDefaultCredentials = true;
                request.Timeout = 30000;
                using (request.GetResponse())
                {
                }
            }
            catch (WebException ex)
            {
                logger.Info("Report server " + serverInfo.ServerUrl + " did not answer", ex);
                problems.Add(new ValidationProblem { Code = ValidationProblemCode.ReportServerUnreachable, Blocking = true, Title = "Report server unreachable", Error = ex.Message });
            }
            return problems;
        }
    }
}
