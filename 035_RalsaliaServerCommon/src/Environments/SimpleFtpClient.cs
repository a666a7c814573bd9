using System.IO;
using System.Net;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Server.Common.Environments
{
    /// <summary>
    /// ISimpleFtpClient over FtpWebRequest. An FTP error reply is returned as a response, not
    /// thrown; Login asks for the working directory, whose reply (257) counts as success.
    /// </summary>
    public class SimpleFtpClient : ISimpleFtpClient
    {
        public IFtpWebResponseWrapper Login(string uri, string user, string password)
        {
            return Send(uri, user, password, WebRequestMethods.Ftp.PrintWorkingDirectory, null, null);
        }

        public IFtpWebResponseWrapper Upload(string uri, string user, string password, IFileStream dataStream)
        {
            return Send(uri, user, password, WebRequestMethods.Ftp.UploadFile, null, dataStream);
        }

        public IFtpWebResponseWrapper CreateDirectory(string uri, string user, string password)
        {
            return Send(uri, user, password, WebRequestMethods.Ftp.MakeDirectory, null, null);
        }

        public IFtpWebResponseWrapper Rename(string uri, string user, string password, string dst)
        {
            return Send(uri, user, password, WebRequestMethods.Ftp.Rename, dst, null);
        }

        public IFtpWebResponseWrapper Delete(string uri, string user, string password)
        {
            return Send(uri, user, password, WebRequestMethods.Ftp.DeleteFile, null, null);
        }

        private static IFtpWebResponseWrapper Send(string uri, string user, string password, string method, string renameTo,
                                                   IFileStream dataStream)
        {
            try
            {
                var request = (FtpWebRequest)WebRequest.Create(uri);
                request.Method = method;
                request.Credentials = new NetworkCredential(user, password);
                request.RenameTo = renameTo;
                if (dataStream != null)
                {
                    using (Stream upload = request.GetRequestStream())
                    {
                        var buffer = new byte[64 * 1024];
                        int read;
                        while ((read = dataStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            upload.Write(buffer, 0, read);
                        }
                    }
                }
                return new FtpWebResponseWrapper((FtpWebResponse)request.GetResponse(), WebExceptionStatus.Success, null);
            }
            catch (WebException ex)
            {
                return new FtpWebResponseWrapper(ex.Response as FtpWebResponse, ex.Status, ex.Message);
            }
        }
    }
}
