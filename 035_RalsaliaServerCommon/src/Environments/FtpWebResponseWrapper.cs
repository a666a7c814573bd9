using System.Net;

namespace Ralsalia.Server.Common.Environments
{
    /// <summary>
    /// The status of one FTP request: the server's reply, or for a request that got none, the
    /// network failure.
    /// </summary>
    public class FtpWebResponseWrapper : IFtpWebResponseWrapper
    {
        private readonly FtpWebResponse response;

        public FtpWebResponseWrapper(FtpWebResponse response, WebExceptionStatus statusSubCode, string statusDescription)
        {
            this.response = response;
            StatusSubCode = statusSubCode;
            StatusDescription = response != null ? response.StatusDescription : statusDescription;
        }

        public FtpStatusCode StatusCode
        {
            get { return response != null ? response.StatusCode : FtpStatusCode.Undefined; }
        }

        public WebExceptionStatus StatusSubCode { get; private set; }
        public string StatusDescription { get; private set; }

        public void Dispose()
        {
            if (response != null)
            {
                response.Close();
            }
        }
    }
}
